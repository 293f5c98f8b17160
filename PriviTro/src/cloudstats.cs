/*
 * Plain holder for server statistics: identity, uptime, memory, CPU, disk, user and connection
 * counts.
 */
using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System;
using System.Dynamic;

namespace PriviTro
{
    public class CloudStats
    {
        public string ServerName;
        public string Version;
        public string StartedAt;
        public int UpTime;
        public long MemoryFree;
        public long MemoryUsed;
        public long GCMemory;
        public float CpuUsage;
        public long DiskFree;
        public long DiskUsed;
        public int UserCount;
        public int ConnectedUsers;
        public int Connections;
        public int ActiveConnections;
        public int ActiveLoggedInConnections;

        /// <summary>
        /// A .NET custom format that groups thousands with no decimals. For example, 1234567
        /// becomes "1,234,567".
        /// </summary>
        string NumberFormat = "#,##0";
    }
}

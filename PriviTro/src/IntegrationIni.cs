/*
 * Loads, saves and looks up endpoint settings kept in an INI file under the user's home folder,
 * with one section per user/device key. Lock and Unlock wrap access with an exclusive ".lck" file
 * beside it. Load rebuilds EndPoints from the file. Save writes the whole file again from
 * EndPoints alone, so sections that are not held in the list are not kept.
 */
using System;
using System.Collections.Generic;
using PriviTro;
using NodeNet;
using System.IO;
using System.Threading;

namespace PriviTro
{
    /// <summary>
    /// INI USER Configuratie
    /// </summary>
    public class IntegrationIni
    {
        public List<IntegrationEndPoint> EndPoints;
        /// <summary>
        /// The file lives in a privitro folder under HOME on Unix and macOS, or under HOMEDRIVE
        /// plus HOMEPATH elsewhere.
        /// </summary>
        public static string FileName
        {
            get
            {

                // On Unix, for example, a HOME of /home/x gives /home/x/privitro/integration.ini.
                string dir;
                if (Environment.OSVersion.Platform == PlatformID.Unix ||
                    Environment.OSVersion.Platform == PlatformID.MacOSX)
                {
                    dir = Environment.GetEnvironmentVariable("HOME");
                }
                else
                {
                    dir = Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
                }
                string ret = Path.Combine(dir, "privitro");
                ret = Path.Combine(ret, "integration.ini");

                return ret;
            }
        }

        FileStream fsLock;
        public void Lock()
        {
            // Retries every 100 ms and logs each failure, with no limit, until the lock file can
            // be opened. FileShare.None makes a second opener fail, so only one holder gets
            // through at a time.
            while (true)
            {
                try
                {
                    fsLock = new FileStream(FileName + ".lck", FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                    break;
                }
                catch (Exception e)
                {
                    Node.Log(e.ToString(), "Lock", 71);
                    Thread.Sleep(100);
                    continue;
                }
            }
        }

        public void Unlock()
        {
            // Requires a matching Lock first. Any failure to delete the lock file is ignored.
            Assert.IsNotNull(fsLock);
            fsLock.Close();
            fsLock = null;
            try { File.Delete(FileName + ".lck"); } catch (Exception) { }
        }

        public void Load()
        {
            // Any endpoints held before are discarded each time the file is loaded.
            EndPoints = new List<IntegrationEndPoint>();

            IniFile iniGlobal = new IniFile();
            iniGlobal.Load(FileName);
            foreach (IniSection section in (List<IniSection>)iniGlobal)
            {
                string url = section.GetValue("url");

                if (url == null)
                    continue;

                // GetEndPoint returns null for a section name without "/", so such a section is
                // skipped. Names are lowercased, so sections that differ only in case merge into
                // one entry, with later sections overwriting earlier ones.
                var e = GetEndPoint(section.Name);
                if (e != null)
                {
                    e.Url = url;
                    e.Token = section.GetValue("token");
                    var value = section.GetValue("default");
                    // Any value of "default", even "false", marks the endpoint as the default.
                    if (value != null)
                        e.IsDefault = true;
                }
            }

        }
        /// <summary>
        /// Schrijf settings naar integration.ini
        /// </summary>
        public int Save()
        {
            // Starts from an empty INI, so the file is written fresh from EndPoints.
            IniFile iniGlobal = new IniFile();

            // Write all kets
            foreach (var e in EndPoints)
            {
                iniGlobal.SetValue(e.UserDevice, "url", e.Url);
                iniGlobal.SetValue(e.UserDevice, "token", e.Token);
                if (e.IsDefault)
                    iniGlobal.SetValue(e.UserDevice, "default", "true");
            }
            try
            {
                iniGlobal.Save(FileName);
                Node.Log("WriteIntegrationIni success","Save", 125);
                return 0;
            }
            catch (IOException)
            {
                // An IOException gives 1 and success gives 0. Other exceptions are not caught.
                return 1;
            }
        }

        public IntegrationEndPoint FindEndPoint(string userDevice)
        {
            if (userDevice == null)
                return null;

            // Keys are stored in lowercase, so the lookup ignores case. A key without "/" fails
            // the assert.
            userDevice = userDevice.ToLower();
            Assert.AreEqual(true, userDevice.Contains("/"));

            foreach (var e in EndPoints)
                if (e.UserDevice == userDevice)
                    return e;

            return null;
        }
        /// <summary>
        /// Returns the existing entry or adds a new lowercased one to EndPoints. It returns null
        /// for null or for a key without "/".
        /// </summary>
        public IntegrationEndPoint GetEndPoint(string userDevice)
        {
            if (userDevice == null)
                return null;
            if (!userDevice.Contains("/"))
                return null;

            var ret = FindEndPoint(userDevice);
            if (ret == null)
            {
                ret = new IntegrationEndPoint();
                ret.UserDevice = userDevice.ToLower();
                EndPoints.Add(ret);
            }
            return ret;
        }

        /// <summary>
        /// Returns the first entry marked as default, otherwise the first entry, or null when the
        /// list is empty.
        /// </summary>
        public IntegrationEndPoint FindDefault()
        {
            foreach (var e in EndPoints)
            {
                if (e.IsDefault)
                    return e;
            }

            if (EndPoints.Count == 0)
                return null;

            return EndPoints[0];

        }
    }
}

/*
 * Maps command names to types without regard to case, and GetCmd creates a new instance of the
 * matched type on every call.
 */
using System;
using System.Collections.Generic;

namespace PriviTro
{
    public class PriviTroCommand
    {
        public string Name;
        public Type Type;
    }

    public class PriviTroCommands : List<PriviTroCommand>
    {
        public void Add( string name, Type type )
        {
            PriviTroCommand cmd = new PriviTroCommand();
            cmd.Name = name.ToUpper();
            cmd.Type = type;
            Add(cmd);
        }

        public PriviTroCommand Find(string name)
        {
            // Names are stored upper-cased, so "exec" finds "Exec"; with duplicates, the first one
            // added wins.
            name = name.ToUpper();
            foreach (PriviTroCommand cmd in this)
            {
                if (cmd.Name == name)
                    return cmd;
            }
            return null;
        }

        public Cmd GetCmd(string name)
        {
            PriviTroCommand mcmd = Find(name);
            if (mcmd == null)
                return null;
            Cmd cmd = (Cmd) Activator.CreateInstance(mcmd.Type);
            if (cmd == null)
                return null;
            // Keeps the caller's spelling, not the upper-cased stored name.
            cmd.Name = name;
            return cmd;
        }
    }
}

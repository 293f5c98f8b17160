/*
 * Splits a typed command line into an optional one-character prefix, a lowercased command word and
 * the remaining parameter text. ToString joins these parts back into a line. Test asserts this
 * round trip and checks that a trailing space is dropped.
 */
using Newtonsoft.Json;
using NodeNet;
using System;
using System.Text;

namespace PriviTro
{
    /// <summary>
    /// Commandline commando's
    /// </summary>
    public class GCommand
    {
        /// <summary>
        /// > send to server
        /// </summary>
        public string Prefix;
        public string Command;
        /// <summary>
        /// Remaining line
        /// </summary>
        public string Parameters;

        /// <summary>
        /// Self-check through Assert. The ToString comparisons use ToUpper because Parse lowercases
        /// the command word.
        /// </summary>
        public static void Test()
        {
            GCommand cmd;
            string line = "Command parameters";

            cmd = GCommand.Parse(line);
            Assert.AreEqual(null, cmd.Prefix);
            Assert.AreEqual("command", cmd.Command);
            Assert.AreEqual("parameters", cmd.Parameters);
            Assert.AreEqual(line.ToUpper(), cmd.ToString().ToUpper());

            line = "command";
            cmd = GCommand.Parse(line);
            Assert.AreEqual(null, cmd.Prefix);
            Assert.AreEqual("command", cmd.Command);
            Assert.AreEqual(null, cmd.Parameters);
            Assert.AreEqual(line.ToUpper(), cmd.ToString().ToUpper());

            line = "command ";
            cmd = GCommand.Parse(line);
            Assert.AreEqual(null, cmd.Prefix);
            Assert.AreEqual("command", cmd.Command);
            Assert.AreEqual(null, cmd.Parameters);
            Assert.AreEqual(line.Trim().ToUpper(), cmd.ToString().ToUpper());

            line = ">command parameters";
            cmd = GCommand.Parse(line);
            Assert.AreEqual(">", cmd.Prefix);
            Assert.AreEqual("command", cmd.Command);
            Assert.AreEqual("parameters", cmd.Parameters);
            Assert.AreEqual(line.ToUpper(), cmd.ToString().ToUpper());

            line = ">command";
            cmd = GCommand.Parse(line);
            Assert.AreEqual(">", cmd.Prefix);
            Assert.AreEqual("command", cmd.Command);
            Assert.AreEqual(null, cmd.Parameters);
            Assert.AreEqual(line.ToUpper(), cmd.ToString().ToUpper());

        }
        /// <summary>
        /// Parse momentele string - haal prefix
        /// 
        /// >command
        ///  command
        ///  command parameters
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public static GCommand Parse(string line)
        {
            GCommand data = new GCommand();
            int i = 0;

            if (line != null)
                line = line.Trim();

            // Whitespace-only input is also trimmed to empty here, so callers receive null rather
            // than an object with no command.
            if (string.IsNullOrEmpty(line))
                return null;

            // Only '>' or '<' counts as a prefix, and only as the first character. For example,
            // ">list a" gives the prefix ">", and a second '>' would become part of the command.
            if (line[i] == '>' || line[i] == '<')
            {
                data.Prefix = line[i].ToString();
                i++;
            }

            // Command
            int j = line.IndexOf(" ", i);
            // The first space after the prefix ends the command word. For example, ">cmd a b"
            // gives the command "cmd" and the parameters "a b" with their original case.
            if (j != -1)
            {
                data.Command = line.Substring(i, j - i).Trim().ToLower();
                // The parameters keep their case and their inner spacing. Because the line is
                // trimmed first, a space always has text after it.
                data.Parameters = line.Substring(j + 1).Trim();
            }
            else
            {
                // There is no space, so Parameters stays null and ToString writes no trailing
                // space.
                data.Command = line.Substring(i).Trim().ToLower();
            }

            return data;
        }

        /// <summary>
        /// Rebuilds the line as prefix, command, then a space and the parameters only when
        /// Parameters is not null.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (Prefix != null)
                sb.Append(Prefix);
            sb.Append(Command);
            if (Parameters != null)
            {
                sb.Append(" ");
                sb.Append(Parameters);
            }
            return sb.ToString();
        }

        public bool CommandIs(string command)
        {
            // Command is stored in lowercase, so lowercasing the argument makes the match ignore
            // case, as in "LIST" matching "list".
            if (Command == command.ToLower())
                return true;
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using NodeNet;
using System.IO;
using System.Net.Sockets;

namespace PriviTro
{
    /// <summary>
    /// Load and render html or text templates
    /// </summary>
    public class Template
    {
        /// <summary>
        /// Parent template defines defaults
        /// </summary>
        public Template Parent;

        /// <summary>
        /// Static or callback values
        /// </summary>
        List<TemplateValue> Values;

        /// <summary>
        /// Chunks of the template
        /// </summary>
        List<TemplateFragment> Fragments;

        /// <summary>
        /// Value to replace "\n" with
        /// </summary>
        public string EOL;

        public Template()
        {
            Values = new List<TemplateValue>();
            Fragments = new List<TemplateFragment>();
        }

        /// <summary>
        /// Find a configured value, including in the parent template, etc.
        /// </summary>
        public TemplateValue FindField(string field, bool checkParent = true)
        {
            foreach (TemplateValue tv in Values)
            {
                if (tv.Name == field) return tv;
            }
            // The recursive call always checks the parent's own parents, whatever checkParent is.
            if ((Parent != null) && checkParent) return Parent.FindField(field);
            return null;
        }

        /// <summary>
        /// Find or create a value
        /// </summary>
        public TemplateValue GetField(string field, bool checkParent = true)
        {
            // With checkParent true, this can return a parent's value. Modifying it then changes
            // the parent.
            TemplateValue tv = FindField(field, checkParent);
            if (tv != null) return tv;
            tv = new TemplateValue();
            tv.Name = field;
            Values.Add(tv);
            return tv;
        }

        /// <summary>
        /// Set a value on this template
        /// </summary>
        public TemplateValue Set(string field, string value)
        {
            // checkParent is false, so Set always writes to this template and can shadow a parent
            // value without touching it.
            TemplateValue tv = GetField(field, false);
            tv.Value = value;
            tv.GetValue = null;
            return tv;
        }

        /// <summary>
        /// Set a value on this template
        /// </summary>
        public TemplateValue Set(string field, TemplateGetValueCallback callback)
        {
            TemplateValue tv = GetField(field, false);
            tv.Value = null;
            tv.GetValue = callback;
            return tv;
        }

        /// <summary>
        /// Find a framgent on this or it's parent template
        /// </summary>
        public TemplateFragment FindFragment(string name)
        {
            foreach (TemplateFragment tf in Fragments)
            {
                if (tf.Name == name) return tf;
            }
            if (Parent != null) return Parent.FindFragment(name);
            return null;
        }

        /// <summary>
        /// Recursively loads the template, resolving any include statements
        /// </summary>
        bool Load(List<string> output, string fileName)
        {
            string[] lines = App.TryReadAllLines(fileName);
            if (lines == null) return false;
            foreach (string l in lines)
            {
                if (l.StartsWith("#include "))
                {
                    // Include paths are resolved relative to the including file. 9 is the length
                    // of "#include ".
                    string includeFile = l.Substring(9);
                    includeFile = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(fileName),
                        includeFile);
                    // A single include that cannot be read fails the whole load. Nothing prevents
                    // a file from including itself, which would recurse without end.
                    if (!Load(output, includeFile)) return false;
                }
                else
                {
                    output.Add(l);
                }
            }
            return true;
        }

        /// <summary>
        /// Loads the template
        /// </summary>
        public bool Load(string fileName)
        {
            Node.Log("Loading template " + fileName);
            // Fragments are reset on every Load, but Values persist, so values set earlier are
            // kept across reloads.
            Fragments = new List<TemplateFragment>();
            List<string> lines = new List<string>();
            if (!Load(lines, fileName)) return false;
            if (EOL == null)
            {
                // An HTML file gets "<br>" as its EOL unless the caller set one first. Any other
                // file keeps a null EOL, which means no conversion.
                if (fileName.ToUpper().EndsWith(".HTML")) EOL = "<br>";
            }
            TemplateFragment cur = null;
            foreach (string l in lines)
            {
                if (l == "--")
                {
                    /* End of fragment */
                    cur = null;
                }
                else if (l.StartsWith("--"))
                {
                    /* Start of fragment */
                    cur = new TemplateFragment();
                    // A start line has the form "--name--". The first two and last two characters
                    // are removed, so "--row--" gives "row". A start line shorter than four
                    // characters throws.
                    cur.Name = l.Substring(2, l.Length - 4);
                    Fragments.Add(cur);
                }
                else
                {
                    if (cur == null)
                    {
                        cur = new TemplateFragment();
                        Fragments.Add(cur);
                    }
                    // Lines inside a fragment are joined with "\n". A literal backslash-n in the
                    // file also becomes a newline.
                    if (cur.Length > 0) cur.Append("\n");
                    cur.Append(l.Replace("\\n", "\n"));
                }
            }
            return true;
        }

        /// <summary>
        /// Render the template
        /// </summary>
        /// <returns></returns>
        public string Render(string fragmentName = null)
        {
            StringBuilder sb = new StringBuilder();
            Render(sb, fragmentName);
            return sb.ToString();
        }


        /// <summary>
        /// Renders one fragment body. With op "each" it first renders the body once per object the
        /// "object" callback yields, then falls through and renders the body once more as plain
        /// text.
        /// </summary>
        void Render(StringBuilder sb, TemplateFragment f, string op)
        {
            if (op == "each")
            {
                /* Get the object(s) for our loop */
                TemplateValue obj = FindField("object");
                if (obj == null)
                {
                    return;
                }

                // The value of the "object" field names a second field, and that field's GetValue
                // callback is the iterator. If it has only a static Value, GetValue is null and
                // the call throws.
                obj = FindField(obj.Value);
                if (obj == null) return;

                /* Loop for each object */
                TemplateGetValueArgs a = new TemplateGetValueArgs();
                a.Template = this;
                a.Index = 0;
                while (true)
                {
                    // The callback signals the end of the loop by leaving a.Object null. A
                    // callback that never does so makes this loop run forever.
                    obj.GetValue(a);
                    if (a.Object == null) return;

                    /* Render once */
                    Render(sb, f, "once");
                    a.Index++;
                }
            }

            /* Render the template bodies, replacing {name} with the value of fragment name */
            string body = f.Body;
            int p = 0;
            while (true)
            {
                int p1 = p;
                p = body.IndexOf("{", p);
                if (p == -1)
                {
                    /* Add rest of body */
                    sb.Append(body, p1, body.Length - p1);
                    break;
                }
                // A "{" with no later "}" stops substitution, and the rest of the body is copied
                // verbatim.
                int p2 = body.IndexOf("}", p);
                if (p2 == -1)
                {
                    /* Nothing to replace */
                    sb.Append(body, p1, body.Length - p1);
                    break;
                }
                /* Add part before */
                sb.Append(body, p1, p - p1);
                /* Fill in fragment */
                Render(sb, body.Substring(p + 1, p2 - p - 1));
                // The scan resumes after the "}", so text produced by a substitution is never
                // scanned again.
                p = p2 + 1;
            }
        }

        /// <summary>
        /// Render using a fragment and a template looked up by by name
        /// </summary>
        void Render(StringBuilder sb, string fragmentName)
        {
            string op = null;
            string name = null;
            string args = null;
            // A null fragmentName renders the first unnamed fragment that FindFragment(null)
            // finds. This is the text before any "--name--" line.
            if (fragmentName != null)
            {
                string n = fragmentName;

                /* Parse operator from name, default: once */
                int curlyPos = n.IndexOf(":");
                int spacePos = n.IndexOf(" ");
                // With no space, spacePos is the last index, so name takes the rest of the string
                // and args becomes empty.
                if (spacePos == -1) spacePos = n.Length - 1;
                if ((curlyPos == -1) || (curlyPos > spacePos))
                {
                    n = "once:" + n;
                    curlyPos = 4;
                    // Both positions move by 5, the length of the "once:" prefix.
                    spacePos += 5;
                }
                op = n.Substring(0, curlyPos);
                name = n.Substring(curlyPos + 1, spacePos - curlyPos).Trim();
                args = n.Substring(spacePos + 1);
            }

            /* Find the type of fragment this is */
            TemplateFragment sub = FindFragment(name);
            if (sub == null)
            {
                /* Not a fragment name. Could be a named raw value that can be embeded */
                if (fragmentName == null) return;
                // The raw-value lookup uses the whole original text, including any op or args, and
                // not the parsed name.
                TemplateValue tv = FindField(fragmentName);
                if (tv != null)
                {
                    if (tv.Value != null)
                    {
                        sb.Append(RenderValue(tv.Value));
                    }
                    else if (tv.GetValue != null)
                    {
                        TemplateGetValueArgs r = new TemplateGetValueArgs();
                        r.Template = this;
                        tv.GetValue(r);
                        sb.Append(RenderValue(r.Value));
                    }
                }
                else
                {
                    /* just write the old text */
                    sb.Append("{" + fragmentName + "}");
                }
            }
            else if ((args != null) && (args.Length > 0))
            {
                /* With arguments: create a new template so we don't modify the old one */
                Template t = new Template();
                t.Parent = this;
                t.ParseArgs(args);
                t.Render(sb, sub, op);
            }
            else Render(sb, sub, op);
        }

        /// <summary>
        /// Get the line separator
        /// </summary>
        string GetEOL()
        {
            if (EOL != null) return EOL;
            if (Parent != null) return Parent.GetEOL();
            return null;
        }

        /// <summary>
        /// Render a template parameter
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        string RenderValue(string value)
        {
            string use = GetEOL();
            if (use == null) return value;
            // "\r\n" is collapsed to "\n" first, so a CRLF pair yields one EOL and not two.
            return value.Replace("\r\n", "\n").Replace("\n", use);
        }

        /// <summary>
        /// Parse name='value', name='value', ...
        /// </summary>
        /// <param name="args"></param>
        void ParseArgs(string args)
        {
            int p = 0;
            while (true)
            {
                int p1 = p;
                // Expects name='value' pairs. Each value runs to the next single quote, so a value
                // cannot contain a quote. A '=' with no quotes after it throws.
                p = args.IndexOf("=", p1);
                if (p == -1) return;
                string name = args.Substring(p1, p - p1).Trim().TrimStart(',').Trim();
                p1 = args.IndexOf("'", p);
                p = args.IndexOf("'", p1 + 1);
                string value = args.Substring(p1 + 1, p - p1 - 1);
                Set(name, value);
                p++;
            }
        }
    }
}

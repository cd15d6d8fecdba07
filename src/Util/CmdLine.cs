using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Mimerex.ImportAD.Util
{
    /// <summary>
    /// The parsed command line: each switch with its values.
    /// </summary>
    class CmdLine
    {
        /// <summary>
        /// One switch: whether it was given and its values in the order given (/usermap may repeat).
        /// </summary>
        public class Switch
        {
            public string Name;
            public bool IsPresent;
            public List<string> Values = new List<string>();

            /// <summary>
            /// The last value given, null when the switch came without one.
            /// </summary>
            public string Value { get { return Values.Count > 0 ? Values[Values.Count - 1] : null; } }

            /// <summary>
            /// True when every value is Target=Property: Target Company, PersonalNumber or
            /// @tPersonCust.Item, Property a quoted constant or AD.attribute.
            /// </summary>
            public bool CheckValues()
            {
                return Values.Count > 0 && Values.All(v => Regex.IsMatch(v, @"^(Company|PersonalNumber|@tPersonCust\.\w+)=('[^']*'|AD\.[\w-]+)$"));
            }
        }

        Dictionary<CmdParam, Switch> Switches = new Dictionary<CmdParam, Switch>();

        public CmdLine()
        {
            foreach (CmdParam p in Enum.GetValues(typeof(CmdParam)))
                Switches[p] = new Switch { Name = "/" + p.ToString().ToLower() };
        }

        public Switch this[CmdParam p] { get { return Switches[p]; } }

        /// <summary>
        /// A switch is matched without regard to case and takes the next argument that is not a
        /// switch as its value (so "/log /tmp/import.log" keeps the path). An unknown switch or a
        /// value with no switch before it throws.
        /// </summary>
        public void Parse(string[] args)
        {
            Switch last = null;
            foreach (string arg in args)
            {
                Switch named = Switches.Values.FirstOrDefault(s => string.Equals(s.Name, arg, StringComparison.OrdinalIgnoreCase));
                if (named != null || (arg.StartsWith("/") && last == null))
                {
                    last = named;
                    if (last == null)
                        throw new Exception(string.Format("Error: Unknown parameter '{0}'", arg));
                    last.IsPresent = true;
                }
                else if (last != null)
                {
                    last.Values.Add(arg);
                    last = null;
                }
                else
                    throw new Exception(string.Format("Error: Unexpected value '{0}'", arg));
            }
        }
    }
}

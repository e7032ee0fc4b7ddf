using System;
using System.Collections.Generic;

namespace M1.Util
{
    /// <summary>
    /// The name and description of a key, listed when an unknown key is given.
    /// </summary>
    public class KeyInfo
    {
        public KeyInfo(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// A key given on the command line, with the arguments that follow it.
    /// </summary>
    public class Parameter
    {
        public List<string> Values = new List<string>();
    }

    public class ParameterCollection : Dictionary<string, Parameter>
    {
        /// <summary>
        /// The parameter given under key, or null when the key was not given.
        /// </summary>
        public Parameter GetParameter(string key)
        {
            Parameter p;
            TryGetValue(key, out p);
            return p;
        }
    }

    public class ParameterHandler
    {
        public Dictionary<string, KeyInfo> ValidKeys = new Dictionary<string, KeyInfo>();
        public ParameterCollection ParameterCollection = new ParameterCollection();

        /// <summary>
        /// "-x" names key x and the arguments after it that do not start with "-" are its values;
        /// a key given twice collects the values of both. Unknown keys are reported and their
        /// values dropped.
        /// </summary>
        public void Initialise(string[] args)
        {
            Parameter current = null;
            foreach (string arg in args)
            {
                if (!arg.StartsWith("-"))
                {
                    if (current != null)
                    {
                        current.Values.Add(arg);
                    }
                    continue;
                }

                string key = arg.Substring(1);
                current = null;
                if (!ValidKeys.ContainsKey(key))
                {
                    Console.WriteLine("Unknown key {0}. Valid keys are:", arg);
                    foreach (KeyValuePair<string, KeyInfo> kvp in ValidKeys)
                    {
                        Console.WriteLine("  -{0}  {1}: {2}", kvp.Key, kvp.Value.Name, kvp.Value.Description);
                    }
                }
                else if (!ParameterCollection.TryGetValue(key, out current))
                {
                    current = new Parameter();
                    ParameterCollection.Add(key, current);
                }
            }
        }
    }
}

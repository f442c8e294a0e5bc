/*
 * Attribute that stores the alternate names passed to its constructor, in order.
 */
using System;

namespace PassMan.Client
{
    public class AliasesAttribute : Attribute
    {
        public AliasesAttribute(params string[] aliases)
        {
            Aliases = aliases;
        }

        public string[] Aliases { get; }
    }
}

/*
 * Repeatable assembly-level marker attribute taking a filename argument the constructor does not
 * retain.
 */
using System;

namespace vc.cppcli.attributes.o
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string filename)
            : base()
        {
        }
    }
}

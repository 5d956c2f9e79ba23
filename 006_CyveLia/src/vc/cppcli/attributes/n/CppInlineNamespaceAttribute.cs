/*
 * Repeatable assembly-level marker taking a filename; inside this namespace this class outranks
 * the imported m one.
 */
using System;
using vc.cppcli.attributes.m;

namespace vc.cppcli.attributes.n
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

/*
 * Repeatable assembly-level marker attribute; its constructor takes a filename but keeps no state.
 */
using System;

namespace vc.cppcli.attributes.m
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

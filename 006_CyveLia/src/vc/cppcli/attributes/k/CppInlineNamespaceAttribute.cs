/*
 * Assembly attribute, allowed several times, taking a namespace string.
 */
using System;

namespace vc.cppcli.attributes.k
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	internal class CppInlineNamespaceAttribute : Attribute
	{
		public CppInlineNamespaceAttribute(string ns)
		{
		}
	}
}

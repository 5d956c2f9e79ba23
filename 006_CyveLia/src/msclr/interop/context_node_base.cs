/*
 * Common base for the interop handle classes, with one shared static flag.
 */
namespace msclr.interop
{
    internal class context_node_base
    {
        public context_node_base()
        {
        }

        public static bool _Needs_Context = true;
    }
}

/*
 * Adapts a delegate to the non-generic IComparer, so APIs such as Array.Sort or ArrayList.Sort can
 * take a lambda; Exe is the only way to build one.
 */
using System;
using System.Collections;

namespace GardeTix
{
    /// <summary>
    /// 使用委托进行比较的IComparer
    /// </summary>
    public class EvnovexComp : IComparer
    {
        public static EvnovexComp Exe(Func<object, object, int> fuc)
        {
            return new EvnovexComp(fuc);
        }

        private Func<object, object, int> CB = null;

        private EvnovexComp(Func<object, object, int> fuc)
        {
            CB = fuc;
        }

        public int Compare(object x, object y)
        {
            return CB(x, y);
        }
    }
}

/*
 * Creates quick fixes of type T for a line through one shared instance per T. T needs a public
 * constructor taking only the line; otherwise Activator throws.
 */
using System;
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class QuickFixFactory<T> : IQuickFixActionFactory where T : IQuickFixAction
    {
        private static readonly QuickFixFactory<T> FInstance = new QuickFixFactory<T>();

        public static QuickFixFactory<T> Instance
        {
            get
            {
                return FInstance;
            }
        }

        public IQuickFixAction Create(MetaTextLine root)
        {
            return (T)Activator.CreateInstance(typeof(T), new object[] { root });
        }
    }
}

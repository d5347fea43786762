/*
 * Lets native lists be read lazily as typed sequences, casting each element to T as it is reached.
 */
using System;
using System.Collections.Generic;
using Ans.ComponentSystem;

namespace Melmedex.Study.Proxies.Polyflow.Evaluator.Interop
{
    internal static class ListCppExtensions
    {
        public static IEnumerable<T> ToEnumerable<T>(this IListCpp list)
        {
            IEnumeratorCpp en = list.GetEnumerator();
            try
            {
                while (en.MoveNext())
                {
                    yield return (T)en.Current;
                }
            }
            finally
            {
                // Runs on completion or early disposal of the iterator, releasing the enumerator
                // when it supports disposal.
                var disposable = en as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }
    }
}

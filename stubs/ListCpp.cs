// Stand-in for the component system's interop lists: only the members that src/ and the native
// evaluator stand-in (evaluator.c) call. Native code sees each interface as a COM vtable.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ans.ComponentSystem
{
    [ComVisible(true), Guid("3f1c2a51-6d0e-4a8b-9c57-1b2e8d4f6a01"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumeratorCpp
    {
        bool MoveNext();
        object Current { get; }
    }

    [ComVisible(true), Guid("3f1c2a51-6d0e-4a8b-9c57-1b2e8d4f6a02"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IListCpp
    {
        IEnumeratorCpp GetEnumerator();
        void Add(object item);
    }
}

namespace Ans.ComponentSystem.Interop
{
    public class ListCpp<T> : List<T>, IListCpp
    {
        public ListCpp()
        {
        }

        public ListCpp(IEnumerable<T> items) : base(items)
        {
        }

        public IListCpp Component => this;

        IEnumeratorCpp IListCpp.GetEnumerator() => new EnumeratorCpp(GetEnumerator());

        void IListCpp.Add(object item) => Add((T)item);

        private class EnumeratorCpp : IEnumeratorCpp
        {
            private readonly IEnumerator items;

            public EnumeratorCpp(IEnumerator items)
            {
                this.items = items;
            }

            public bool MoveNext() => items.MoveNext();

            public object Current => items.Current;
        }
    }
}

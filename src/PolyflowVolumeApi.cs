/*
 * Calls a native export routine with a file name, an optional oriented box, variable and quantity
 * names and a result file, then turns what it reports back into per-variable records. Managed
 * inputs are copied into native lists, the box is flattened into a fixed layout, and empty native
 * lists are passed in for the call to fill. After the call, any reported error ends in an
 * exception. Otherwise the flat min and max values are split by each variable's component count
 * and paired with the parallel id, name, quantity and unit lists.
 */
using Ans.ComponentSystem;
using Ans.ComponentSystem.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Melmedex.Study.Proxies.Polyflow.Evaluator.Interop
{
    public class PolyflowVolumeApi
    {
        /// <summary>
        /// One output variable as reported by the native call; Mins and Maxs hold one value per
        /// component, in the order the native side packed them.
        /// </summary>
        public class OutVariableData
        {
            public readonly string Variable;
            public readonly string Quantity;
            public readonly uint Id;
            public readonly string Unit;
            public readonly IList<double> Mins;
            public readonly IList<double> Maxs;

            internal OutVariableData(string variable, string quantity, uint id, string unit, IList<double> mins, IList<double> maxs)
            {
                Variable = variable;
                Quantity = quantity;
                Id = id;
                Unit = unit;
                Mins = mins;
                Maxs = maxs;
            }
        }
        /// <summary>
        /// Thrown by ProcessErrorList with every native error message joined into one text.
        /// </summary>
        public class PolyflowEvaluatorException : Exception
        {
            public PolyflowEvaluatorException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Every list after resultFileName is an output: the managed caller creates it empty and
        /// reads it after the call returns.
        /// </summary>
        [DllImport("Melmedex.Study.Proxies.Polyflow.Exploration.Evaluator.dll", EntryPoint = "CreateVolumeFromOneOrMoreResult", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CreateVolumeFromOneOrMoreResult_External(
            [MarshalAs(UnmanagedType.BStr)] string exportToFileName,
            [MarshalAs(UnmanagedType.Interface)] IListCpp packedBoundsOriginHalfExtentBasisXYZ,
            [MarshalAs(UnmanagedType.BStr)] string packedBoundsLengthUnit,
            [MarshalAs(UnmanagedType.Interface)] IListCpp inVariableList,
            [MarshalAs(UnmanagedType.Interface)] IListCpp inQuantityList,
            [MarshalAs(UnmanagedType.BStr)] string resultFileName,

            [MarshalAs(UnmanagedType.Interface)] IListCpp outVariableList,
            [MarshalAs(UnmanagedType.Interface)] IListCpp outQuantityList,
            [MarshalAs(UnmanagedType.Interface)] IListCpp ids,
            [MarshalAs(UnmanagedType.Interface)] IListCpp units,
            [MarshalAs(UnmanagedType.Interface)] IListCpp numComponents,
            [MarshalAs(UnmanagedType.Interface)] IListCpp packedComponentMins,
            [MarshalAs(UnmanagedType.Interface)] IListCpp packedComponentMaxs,
            [MarshalAs(UnmanagedType.Interface)] IListCpp outErrors);


        /// <summary>
        /// Produces 15 values in this order: origin xyz, half-extent xyz, then the X, Y and Z basis
        /// vectors. If origin or half-extent is null, the list stays empty. Only the first three
        /// entries of each supplied list are read, so each needs at least three.
        /// </summary>
        private static ListCpp<double> PackBoundsIntoListCpp(IList<double> boundsOrigin, IList<double> boundsHalfExtent, IList<double> boundsBasisX, IList<double> boundsBasisY, IList<double> boundsBasisZ)
        {
            var packedBounds = new ListCpp<double>();

            if (boundsOrigin != null && boundsHalfExtent != null)
            {
                packedBounds.Add(boundsOrigin[0]);
                packedBounds.Add(boundsOrigin[1]);
                packedBounds.Add(boundsOrigin[2]);

                packedBounds.Add(boundsHalfExtent[0]);
                packedBounds.Add(boundsHalfExtent[1]);
                packedBounds.Add(boundsHalfExtent[2]);

                if (boundsBasisX != null)
                {
                    packedBounds.Add(boundsBasisX[0]);
                    packedBounds.Add(boundsBasisX[1]);
                    packedBounds.Add(boundsBasisX[2]);
                }
                else
                {
                    // A missing axis falls back to its unit axis, so three null axes give the
                    // identity basis (1,0,0), (0,1,0), (0,0,1).
                    packedBounds.Add(1.0);
                    packedBounds.Add(0.0);
                    packedBounds.Add(0.0);
                }

                if (boundsBasisY != null)
                {
                    packedBounds.Add(boundsBasisY[0]);
                    packedBounds.Add(boundsBasisY[1]);
                    packedBounds.Add(boundsBasisY[2]);
                }
                else
                {
                    packedBounds.Add(0.0);
                    packedBounds.Add(1.0);
                    packedBounds.Add(0.0);
                }

                if (boundsBasisZ != null)
                {
                    packedBounds.Add(boundsBasisZ[0]);
                    packedBounds.Add(boundsBasisZ[1]);
                    packedBounds.Add(boundsBasisZ[2]);
                }
                else
                {
                    packedBounds.Add(0.0);
                    packedBounds.Add(0.0);
                    packedBounds.Add(1.0);
                }
            }
            return packedBounds;
        }

        public static IReadOnlyCollection<OutVariableData> CreateVolumeFromOneOrMoreResultOverBounds(string exportToFileName,
            IEnumerable<string> variables, IEnumerable<string> quantities, string resultFileName, string boundsLengthUnit,
            IList<double> boundsOrigin, IList<double> boundsHalfExtent, IList<double> boundsBasisX, IList<double> boundsBasisY, IList<double> boundsBasisZ)
        {
            var packedVariablesList = new ListCpp<string>(variables);
            var packedQuantityList = new ListCpp<string>(quantities);
            var packedBoundsListCpp = PackBoundsIntoListCpp(boundsOrigin, boundsHalfExtent, boundsBasisX, boundsBasisY, boundsBasisZ);

            // These parallel lists get one entry per output variable, except the packed mins and
            // maxs, which hold numComponents[i] values per variable back to back.
            var outVariableList_cpp = new ListCpp<string>();
            var outQuantityList_cpp = new ListCpp<string>();

            var ids_cpp = new ListCpp<uint>();
            var units_cpp = new ListCpp<string>();
            var numComponents_cpp = new ListCpp<int>();
            var packedMins_cpp = new ListCpp<double>();
            var packedMaxs_cpp = new ListCpp<double>();

            var errors_cpp = new ListCpp<string>();

            CreateVolumeFromOneOrMoreResult_External(
                exportToFileName,
                packedBoundsListCpp.Component,
                boundsLengthUnit,
                packedVariablesList.Component,
                packedQuantityList.Component,
                resultFileName,
                outVariableList_cpp.Component,
                outQuantityList_cpp.Component,
                ids_cpp.Component,
                units_cpp.Component,
                numComponents_cpp.Component,
                packedMins_cpp.Component,
                packedMaxs_cpp.Component,
                errors_cpp.Component);

            // Errors are checked before any output is read, so a failed call throws rather than
            // returning partial records.
            ProcessErrorList(errors_cpp);

            // Example: numComponents [1,3] with packed values [a,b,c,d] gives [[a],[b,c,d]].
            var mins = Chunk(packedMins_cpp, numComponents_cpp);
            var maxs = Chunk(packedMaxs_cpp, numComponents_cpp);

            // The ids drive the row count, and each row takes the same index from every other
            // output list.
            return ids_cpp
                .Select((id, index) => new OutVariableData(outVariableList_cpp[index], outQuantityList_cpp[index], id, units_cpp[index], mins[index], maxs[index]))
                .ToList();
        }

        /// <summary>
        /// Splits elems into consecutive runs whose lengths come from sizes. One chunk is made per
        /// size even if elems run out, leaving it short or empty. Surplus elements are ignored.
        /// </summary>
        private static IList<IList<T>> Chunk<T>(IEnumerable<T> elems, IEnumerable<int> sizes)
        {
            var data = new List<IList<T>>();

            var enumerator = elems.GetEnumerator();

            foreach (var size in sizes)
            {
                var chunkSize = size;
                var chunk = new List<T>();

                // The count is tested before MoveNext, so ending a chunk never consumes the next
                // chunk's first element. A size of zero or less gives an empty chunk.
                while (chunkSize-- > 0 && enumerator.MoveNext())
                {
                    chunk.Add(enumerator.Current);
                }
                data.Add(chunk);
            }

            return data;
        }

        private static void ProcessErrorList(IEnumerable<string> errors)
        {
            var enumErrors = errors.GetEnumerator();
            string evaluationFailures = "";
            enumErrors.Reset();
            while (enumErrors.MoveNext())
            {
                // Each message gets a trailing newline, so even one empty message makes the text
                // non-empty and raises the exception.
                evaluationFailures += enumErrors.Current + Environment.NewLine;
            }

            if (!string.IsNullOrEmpty(evaluationFailures))
            {
                throw new PolyflowEvaluatorException("Polyflow Evaluator: Error(s) occurred during evaluation:" + Environment.NewLine + evaluationFailures);
            }
        }
    }
}

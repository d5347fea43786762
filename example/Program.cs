/*
 * Command-line example that reads a result file, an export file, an optional box and a list of
 * variable and quantity pairs, then passes them to PolyflowVolumeApi. It prints one line per
 * returned result with its id, unit and per-component minima and maxima. It returns exit code 0,
 * or writes the evaluator's error message to stderr and returns 1.
 */
using System;
using System.Linq;
using Melmedex.Study.Proxies.Polyflow.Evaluator.Interop;

namespace Melmedex.Study.Proxies.Polyflow.Evaluator.Example
{
    /// <summary>
    /// Usage: RESULT_FILE EXPORT_FILE [--box UNIT OX OY OZ HX HY HZ] VARIABLE QUANTITY [VARIABLE QUANTITY ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var boxed = args.Length > 2 && args[2] == "--box";
            // With --box, args[3] is the unit and args[4..9] are OX OY OZ HX HY HZ, so pairs start
            // at index 10; without it they start at index 2.
            var box = boxed ? args.Skip(4).Take(6).Select(double.Parse).ToArray() : null;
            var pairs = args.Skip(boxed ? 10 : 2).ToArray();
            try
            {
                // Even positions of pairs are variables and odd positions their quantities, so
                // "velocity vector pressure scalar" gives two requests.
                var results = PolyflowVolumeApi.CreateVolumeFromOneOrMoreResultOverBounds(args[1],
                    pairs.Where((_, i) => i % 2 == 0), pairs.Where((_, i) => i % 2 == 1), args[0], boxed ? args[3] : null,
                    box?.Take(3).ToList(), box?.Skip(3).ToList(), null, null, null);
                foreach (var result in results)
                {
                    Console.WriteLine($"{result.Id} {result.Variable} {result.Quantity} [{result.Unit}] min {string.Join(" ", result.Mins)} max {string.Join(" ", result.Maxs)}");
                }
                return 0;
            }
            catch (PolyflowVolumeApi.PolyflowEvaluatorException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}

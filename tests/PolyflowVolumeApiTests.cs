/*
 * xUnit tests that run PolyflowVolumeApi against a small sample file, which the static constructor
 * writes once. They check result ids and units, per-component minima and maxima inside a box with
 * or without basis vectors, the exported sample lines, and that several errors arrive together in
 * one exception.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Melmedex.Study.Proxies.Polyflow.Evaluator.Interop.PolyflowVolumeApi;

namespace Melmedex.Study.Proxies.Polyflow.Evaluator.Interop.Tests
{
    public class PolyflowVolumeApiTests
    {
        /// <summary>
        /// Each line holds a variable, quantity, unit, an x y z position, then three vector values
        /// or one scalar value. Within each variable, the sample at x = 3 or (2, 2) lies outside a
        /// 60 cm (0.6 m) half-extent box.
        /// </summary>
        private const string Samples =
            "# variable quantity unit x y z values\n" +
            "\n" +
            "velocity vector m/s 0.1 0 0 1 -2 3\n" +
            "velocity vector m/s 0.5 0.5 0 -4 5 0.5\n" +
            "velocity vector m/s 3 0 0 9 9 9\n" +
            "pressure scalar Pa 0.2 0.1 0 101\n" +
            "pressure scalar Pa -0.3 0 0 99\n" +
            "pressure scalar Pa 2 2 0 500\n";

        /// <summary>
        /// Both temp paths are shared by every test. Only ResultFile is written here; ExportFile is
        /// the export target passed to the API.
        /// </summary>
        private static readonly string ResultFile = Path.GetTempFileName();
        private static readonly string ExportFile = Path.GetTempFileName();

        static PolyflowVolumeApiTests()
        {
            File.WriteAllText(ResultFile, Samples);
        }

        /// <summary>
        /// Alternating arguments split by position, so velocity, vector, pressure, scalar gives
        /// variables velocity and pressure with quantities vector and scalar.
        /// </summary>
        private static OutVariableData[] Create(string unit, double[] origin, double[] halfExtent, double[] basisX, double[] basisY, params string[] variablesAndQuantities)
        {
            var variables = variablesAndQuantities.Where((_, i) => i % 2 == 0);
            var quantities = variablesAndQuantities.Where((_, i) => i % 2 == 1);
            return CreateVolumeFromOneOrMoreResultOverBounds(ExportFile, variables, quantities, ResultFile, unit,
                origin, halfExtent, basisX, basisY, null).ToArray();
        }

        [Fact]
        public void ReturnsEachResultOverTheBoxAndExportsItsSamples()
        {
            var results = Create("cm", new[] { 0.0, 0, 0 }, new[] { 60.0, 60, 60 }, null, null, "velocity", "vector", "pressure", "scalar");

            Assert.Equal(new uint[] { 1, 2 }, results.Select(r => r.Id));
            Assert.Equal(new[] { "velocity/vector/m/s", "pressure/scalar/Pa" }, results.Select(r => r.Variable + "/" + r.Quantity + "/" + r.Unit));
            // Velocity ranges are taken per component over the two kept samples: x from 1 and -4,
            // y from -2 and 5, z from 3 and 0.5.
            Assert.Equal(new[] { -4.0, -2, 0.5 }, results[0].Mins);
            Assert.Equal(new[] { 1.0, 5, 3 }, results[0].Maxs);
            Assert.Equal(new[] { 99.0 }, results[1].Mins);
            Assert.Equal(new[] { 101.0 }, results[1].Maxs);
            // Each exported line is the result id followed by the sample's position and values, in
            // file order, for the kept samples only.
            Assert.Equal(new[] { "1 0.1 0 0 1 -2 3", "1 0.5 0.5 0 -4 5 0.5", "2 0.2 0.1 0 101", "2 -0.3 0 0 99" }, File.ReadAllLines(ExportFile));
        }

        [Fact]
        public void CountsEverySampleWithoutABoxAndOnlyThoseInsideARotatedBox()
        {
            // Without a unit or box, all three pressure samples count, so the maximum 500 comes
            // from the point (2, 2, 0).
            Assert.Equal(new[] { 500.0 }, Create(null, null, null, null, null, "pressure", "scalar")[0].Maxs);

            // A thin box along the diagonal y = x holds (0.5, 0.5, 0) and (2, 2, 0) but not (0.2, 0.1, 0).
            var d = 1 / Math.Sqrt(2);
            var diagonal = Create("m", new[] { 0.0, 0, 0 }, new[] { 5.0, 0.01, 1 }, new[] { d, d, 0 }, new[] { -d, d, 0 }, "velocity", "vector", "pressure", "scalar");

            // Of the velocity samples, only (0.5, 0.5, 0) lies within 0.01 of the diagonal, so its
            // values are both the minima and the maxima.
            Assert.Equal(new[] { -4.0, 5, 0.5 }, diagonal[0].Mins);
            Assert.Equal(new[] { 500.0 }, diagonal[1].Mins);
        }

        [Fact]
        public void RaisesOneExceptionWithEveryError()
        {
            var error = Assert.Throws<PolyflowEvaluatorException>(() => Create("inch", new[] { 0.0, 0, 0 }, new[] { 1.0, 1, 1 }, null, null, "density", "scalar"));

            // Both the missing variable and the unknown unit appear in one message, so the errors
            // are collected before anything is thrown.
            Assert.Contains("'density' with quantity 'scalar' is not in the result file", error.Message);
            Assert.Contains("Unknown length unit 'inch'", error.Message);
        }
    }
}

using System;
using System.Diagnostics;
using Xunit;

namespace Talraria.PolylineSegmentLengthOverrule.Tests
{
    public class JobTests
    {
        // Runs the stand-in's command line on the script, after loading the plug-in, and returns what it prints.
        private static string Run(string before, string after)
        {
            ProcessStartInfo psi = new("dotnet", "AutoCAD.dll")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            psi.Environment["DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"] = "1";
            using Process host = Process.Start(psi);
            host.StandardInput.Write(before + "NETLOAD PolylineSegmentLengthOverrule.dll\n" + after);
            // Closing input makes the host read a null line, which ends its loop, so ReadToEnd
            // returns.
            host.StandardInput.Close();
            return host.StandardOutput.ReadToEnd().Replace("\r", "");
        }

        [Fact]
        public void LoadRegeneratesAndShowsMessageOnce()
        {
            string output = Run("PLINE 0,0 10,0\n", "LUPREC 2\n");
            Assert.Contains("PolylineSegmentLengthOverrule.dll\npolyline 1: 1 segment(s)\n\nPolylineSegmentLengthOverrule chargé.", output);
            // Splitting on the message leaves exactly one piece after the first element only when
            // the message appears once.
            Assert.Single(output.Split("chargé")[1..]);
        }

        [Fact]
        public void OnLabelsLineAndArcAtPrecision()
        {
            string output = Run("PLINE 0,0 10,0,1 20,0\nLUPREC 2\n", "SELECT ALL\nSEGLEN_OVERRULE_ON\nREGEN\n");
            // The arc from (10,0) to (20,0) with bulge 1 is a half circle of radius 5, so its
            // length is 5π ≈ 15.708, shown as 15.71 with LUPREC 2.
            Assert.EndsWith("REGEN\npolyline 1: 2 segment(s)\ntext \"10.00\" at (-1.2500,0.7500) along (1,0)\n" +
                "text \"15.71\" at (8.7500,-4.2500) along (1,0)\n", output);
        }

        [Fact]
        public void OffRemovesLabels()
        {
            string output = Run("PLINE 0,0 10,0\n", "SELECT 1\nSEGLEN_OVERRULE_ON\nSELECT 1\nSEGLEN_OVERRULE_OFF\nREGEN\n");
            Assert.EndsWith("REGEN\npolyline 1: 1 segment(s)\n", output);
        }

        [Fact]
        public void ContextMenuEnablesInactifAndRunsCommands()
        {
            string output = Run("PLINE 0,0 10,0\nPLINE 0,0 0,10\n",
                "SELECT ALL\nRIGHTCLICK Actif\nSELECT 2\nRIGHTCLICK Inactif\nREGEN\n");
            // Clicking Actif queues SEGLEN_OVERRULE_ON, which runs next, while Inactif shows
            // disabled. After SELECT 2, Inactif is enabled and turns polyline 2 off again, so only
            // polyline 1 keeps a label at the default precision of 4.
            Assert.Contains("Inactif (disabled)\nCommand: SEGLEN_OVERRULE_ON\n", output);
            Assert.Contains("  Inactif\nCommand: SEGLEN_OVERRULE_OFF\n", output);
            Assert.EndsWith("REGEN\npolyline 1: 1 segment(s)\ntext \"10.0000\" at (-3.7500,0.7500) along (1,0)\npolyline 2: 1 segment(s)\n", output);
        }

        [Fact]
        public void ClosingSegmentIsLabelledUpright()
        {
            string output = Run("PLINE 0,0 10,0 10,10 C\nLUPREC 1\n", "SELECT ALL\nSEGLEN_OVERRULE_ON\nREGEN\n");
            Assert.Contains("polyline 1: 3 segment(s)\n", output);
            // The closing segment runs from (10,10) back to (0,0): √200 ≈ 14.14, shown as 14.1.
            // Its label still points along (0.7071,0.7071), up and to the right, rather than down
            // and to the left.
            Assert.EndsWith("text \"14.1\" at (0.9341,1.9948) along (0.7071,0.7071)\n", output);
        }

        [Fact]
        public void OnAgainReplacesHeightAndPrecisionAndNothingSelectedChangesNothing()
        {
            // The first ON gets an empty selection and adds nothing. The last ON, run after LUPREC
            // 0 and TEXTSIZE 5, shows the label as 10 with the new settings.
            string output = Run("PLINE 0,0 10,0\n", "SEGLEN_OVERRULE_ON\n\nREGEN\nSELECT 1\nSEGLEN_OVERRULE_ON\nLUPREC 0\nTEXTSIZE 5\nSEGLEN_OVERRULE_ON\n1\nREGEN\n");
            Assert.Contains("Select objects: \nCommand: REGEN\npolyline 1: 1 segment(s)\nCommand: SELECT 1", output);
            Assert.EndsWith("Select objects: 1\nCommand: REGEN\npolyline 1: 1 segment(s)\ntext \"10\" at (0.0000,1.5000) along (1,0)\n", output);
        }
    }
}

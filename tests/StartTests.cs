/*
 * Runs PcDiagnosticsEngine.Main in-process with Console.Out redirected to a StringWriter. With no
 * arguments it must print the essential checkup as JSON and exit 0; an unknown check id must exit
 * 2 and print nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Lordalix.PcDiagnostics.Engine;
using Xunit;

namespace Lordalix.PcDiagnostics.Engine.Tests
{
    public class StartTests : Machine
    {
        private static int Main(out string output, params string[] args)
        {
            // Console.Out is restored in finally even when Main throws, so later tests cannot keep
            // writing into this writer.
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { return PcDiagnosticsEngine.Main(args); }
            finally { Console.SetOut(original); output = writer.ToString(); }
        }

        [Fact]
        public void NoArgumentPrintsTheEssentialCheckup()
        {
            string output;
            Assert.Equal(0, Main(out output));
            // The serializer returns JSON objects as dictionaries and numbers as int, so
            // totalChecks compares directly with 4.
            var report = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(output);
            Assert.Equal(4, report["totalChecks"]);
            Assert.Equal(4, ((ICollection)report["checks"]).Count);
        }

        [Fact]
        public void UnknownIdExitsTwoAndPrintsNothing()
        {
            string output;
            Assert.Equal(2, Main(out output, "nonsense"));
            Assert.Equal("", output);
        }
    }
}

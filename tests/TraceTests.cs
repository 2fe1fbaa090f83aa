/*
 * Tests TraceFactory, which reports an exception to a log file beside the assembly and on the
 * sender's error properties, caps the sender's error text, rotates the log past a size limit and
 * dumps objects by kind. Sender is the traceable object whose provider and dump type steer each
 * call, XmlSender adds XML serialization, and Plain gives a fixed reflection dump. Several tests
 * share state, the log file and the static ErrorsMaxSize, so they restore it or read only their
 * own entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using RealtimeTrace;
using Xunit;

namespace WinMergeFSTests
{
    static class TraceLog
    {
        /// <summary>
        /// The tests read LogFile output from the directory of the assembly defining TraceFactory,
        /// under the current process name.
        /// </summary>
        public static readonly string Path = System.IO.Path.GetDirectoryName(typeof(TraceFactory).Assembly.Location)
            + "/" + Process.GetCurrentProcess().ProcessName + ".RealTimeTrace.log";

        public static string Read()
        {
            // A missing log reads as empty, so the DoesNotContain check still holds before any
            // trace has been written.
            return File.Exists(Path) ? File.ReadAllText(Path) : "";
        }
    }

    /// <summary>
    /// Settable properties let each test pick the provider and dump type, then inspect HasErrors,
    /// LastError and Errors after a trace.
    /// </summary>
    public class Sender : Itraceable
    {
        public DataProviderType RealTimeTraceProvider { get; set; } = DataProviderType.LogFile;
        public DumpType PreferredDumpType { get; set; } = DumpType.Reflection;
        public bool HasErrors { get; set; }
        public string LastError { get; set; }
        public string Errors { get; set; } = "";

        public void PublicFail(string name, int count)
        {
            throw new InvalidOperationException("public " + name + count);
        }

        /// <summary>
        /// NoInlining keeps PrivateFail as its own stack frame, so the exception is thrown from a
        /// private method rather than from Trace.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void PrivateFail(string name)
        {
            throw new InvalidOperationException(name);
        }

        public void Trace(string message, params object[] args)
        {
            try { PrivateFail(message); }
            catch (Exception ex) { TraceFactory.InsertTrace(this, ex, args); }
        }
    }

    public class XmlSender : Sender, IXmlSerializable
    {
        public XmlSchema GetSchema() { return null; }
        public void ReadXml(XmlReader reader) { }
        public void WriteXml(XmlWriter writer) { writer.WriteElementString("state", "kept"); }
    }

    class Plain
    {
        private string _name = "plain";
        public int Count { get { return 3; } }
        public override string ToString() { return _name; }
    }

    public class TraceTests
    {
        [Fact]
        public void TracedExceptionIsReportedInTheLogAndOnTheSender()
        {
            Sender sender = new Sender();
            string name = Guid.NewGuid().ToString();
            try { sender.PublicFail(name, 42); }
            catch (Exception ex) { TraceFactory.InsertTrace(sender, ex, name, 42, "extra", new Plain()); }

            string log = TraceLog.Read();
            // The report is cut from this call's unique message onward, so earlier entries in the
            // shared log cannot satisfy the asserts below.
            string report = log.Substring(log.IndexOf("Message........: public " + name + "42"));
            Assert.Contains("Class..........: " + typeof(Sender).FullName, report);
            Assert.Contains("Method.........: PublicFail", report);
            // Parameters of the throwing method are numbered from 1, while the asserts pair the
            // extra string with the Plain that follows it as Param0.
            Assert.Contains("Param1 Name, Type : name, System.String", report);
            Assert.Contains("Param1 Value..... : '" + name + "'", report);
            Assert.Contains("Param2 Value..... : '42'", report);
            Assert.Contains("Param0 Name, Type : extra, " + typeof(Plain).FullName, report);
            Assert.Contains("Param0 Dump...... : '_name:='plain'; Count:='3'; '", report);
            Assert.Contains("DumpType.Reflection not yet implemented", report);
            Assert.True(sender.HasErrors);
            Assert.Equal("public " + name + "42", sender.LastError);
        }

        [Fact]
        public void ErrorsRestartAtPublicThrowersAndPastErrorsMaxSize()
        {
            Sender sender = new Sender { RealTimeTraceProvider = DataProviderType.None };
            sender.Trace("one");
            sender.Trace("two");
            // With provider None nothing reaches the log, yet each privately thrown trace still
            // appends its message and CRLF to Errors.
            Assert.Equal("one\r\ntwo\r\n", sender.Errors);
            try { sender.PublicFail("x", 1); }
            catch (Exception ex) { TraceFactory.InsertTrace(sender, ex); }
            // An exception from the public PublicFail replaces the accumulated text instead of
            // appending to it.
            Assert.Equal("public x1\r\n", sender.Errors);
            // Errors holds "public x1\r\n" (11 chars), and appending "three\r\n" (7) would reach
            // 18, past the cap of 16, so the text restarts as just "three".
            TraceFactory.ErrorsMaxSize = 16;
            try
            {
                sender.Trace("three");
                Assert.Equal("three", sender.Errors);
            }
            finally
            {
                // ErrorsMaxSize is static, so it is put back in finally to keep the small cap from
                // leaking into other tests.
                TraceFactory.ErrorsMaxSize = 4096;
            }
        }

        [Fact]
        public void ProviderNoneWritesNothing()
        {
            string message = Guid.NewGuid().ToString();
            new Sender { RealTimeTraceProvider = DataProviderType.None }.Trace(message);
            Assert.DoesNotContain(message, TraceLog.Read());
        }

        [Fact]
        public void LogPastItsLimitIsCopiedAndRestarted()
        {
            // The file is just over 4096 KB, so the next trace is expected to copy it whole to .0
            // and restart the log with a line of dashes.
            File.WriteAllText(TraceLog.Path, new string('x', 4097 * 1024));
            string message = Guid.NewGuid().ToString();
            new Sender().Trace(message);
            Assert.Equal(4097 * 1024, new FileInfo(TraceLog.Path + ".0").Length);
            Assert.StartsWith("-----", TraceLog.Read());
            Assert.Contains(message, TraceLog.Read());
            File.Delete(TraceLog.Path + ".0");
        }

        [Fact]
        public void DumpsFollowTheObjectKindAndPreferredDumpType()
        {
            // Reflection lists Plain's field, then its property, as name:='value'; pairs, while an
            // int or a string comes back as its own text.
            Assert.Equal("_name:='plain'; Count:='3'; ", TraceFactory.ToDump(new Plain()));
            Assert.Equal("42", TraceFactory.ToDump(42));
            Assert.Equal("text", TraceFactory.ToDump("text"));
            // For XML the object's WriteXml output is used, and a sender lacking IXmlSerializable
            // gets a fixed message instead.
            Assert.Contains("<state>kept</state>", TraceFactory.ToDump(new XmlSender { PreferredDumpType = DumpType.XML }));
            Assert.Equal("Cannot dump object because it does not implements the IXmlSerializable interface", TraceFactory.ToDump(new Sender { PreferredDumpType = DumpType.XML }));
            Assert.Equal("DumpType.Binary not yet implemented", TraceFactory.ToDump(new Sender { PreferredDumpType = DumpType.Binary }));
            Assert.Equal("not yet implemented", TraceFactory.ToDump(new Sender { PreferredDumpType = DumpType.Both }));
        }
    }
}

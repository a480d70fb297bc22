/*
 * Tests the core helpers, each against its own temporary directory. xUnit creates a new class
 * instance per test: the constructor creates the directory and Dispose deletes it with all its
 * contents. The tests cover the tracer's level filter, parsing of slash switches, encryption and
 * signing with a fresh RSA key, a zip round trip of a folder, and an XML serialization round trip
 * through a file and a string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Peldenor.Core.Diagnostics;
using Peldenor.Core.Environment;
using Peldenor.Core.IO;
using Peldenor.Core.Runtime.Serialization;
using Peldenor.Core.Security.Cryptography;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Core
{
    public class CoreHelperTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens; a new GUID per instance keeps
        /// concurrent tests out of each other's files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));

        public CoreHelperTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void TracerWritesEntriesToItsLogFile()
        {
            string log = Path.Combine(_dir, "RuntimeLog.txt");
            // A TraceSwitch value of "3" is TraceLevel.Info, so WriteInfo is logged and
            // WriteVerbose, at level 4, is filtered out.
            Tracer.Open(log, false, new TraceSwitch("testSwitch", string.Empty, "3"));
            try
            {
                Tracer.WriteInfo("bot {0} started", "Roamer");
                Tracer.WriteVerbose("not at this level");
            }
            finally
            {
                // Closing in finally releases the log file before it is read and before Dispose
                // deletes the directory.
                Tracer.Close();
            }

            string text = File.ReadAllText(log);
            Assert.Contains("bot Roamer started", text);
            Assert.DoesNotContain("not at this level", text);
        }

        [Fact]
        public void CommandLineParserReadsTheBotRunnerSwitches()
        {
            Guid id = Guid.NewGuid();
            // Switches take the form /name=value and come back keyed by the name without its
            // slash.
            Dictionary<string, string> args = CommandLineParser.Parse(
                new[] { "/host=localhost", "/port=9000", "/objectID=" + id });

            Assert.Equal("localhost", args["host"]);
            Assert.Equal("9000", args["port"]);
            Assert.Equal(id, new Guid(args["objectID"]));
            // An argument without the leading slash is rejected with ApplicationException.
            Assert.Throws<ApplicationException>(() => CommandLineParser.Parse(new[] { "host=localhost" }));
        }

        [Fact]
        public void CryptoServiceRoundTripsAndRefusesATamperedSignature()
        {
            string keyXml;
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Passing true includes the private parameters, which decryption and signing need.
                keyXml = rsa.ToXmlString(true);
            }
            var crypto = new CryptoService(keyXml);

            string secret = crypto.Encrypt("Product=Bots;User=Tester");
            Assert.Equal("Product=Bots;User=Tester", crypto.DecryptString(secret));

            string file = Path.Combine(_dir, "secret.bin");
            crypto.Encrypt("on disk", file);
            Assert.Equal("on disk", crypto.DecryptFile(file));

            string signature = crypto.SignData("Product=Bots");
            Assert.True(crypto.VerifyData("Product=Bots", signature));
            Assert.False(crypto.VerifyData("Product=Bots2", signature));
            // The signature is made over SHA-256, not over the collision-prone SHA-1
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(keyXml);
                Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes("Product=Bots"), "SHA256", Convert.FromBase64String(signature)));
            }

            byte[] tampered = Convert.FromBase64String(signature);
            // XOR with 0xFF flips every bit of the first signature byte, so verification must
            // fail.
            tampered[0] ^= 0xFF;
            Assert.False(crypto.VerifyData("Product=Bots", Convert.ToBase64String(tampered)));
        }

        [Fact]
        public void FileCompressorZipsAndUnzipsAFolder()
        {
            string source = Path.Combine(_dir, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "beta");
            string zip = Path.Combine(_dir, "archive.zip");
            string target = Path.Combine(_dir, "target");

            var compressor = new FileCompressor();
            // The assertions on sub/b.txt check that files in subfolders are included and keep
            // their relative path on extraction.
            compressor.Compress(zip, source, true, "*.txt");
            compressor.Decompress(zip, target);

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        }

        public class Sample
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void XmlObjectSerializerRoundTrips()
        {
            string file = Path.Combine(_dir, "sample.xml");
            XmlObjectSerializer.Default.SerializeToFile(new Sample { Name = "Woods", Count = 3 }, file);
            // Round trips through a file first, then through a string, so both paths are exercised
            // on the same values.
            Sample fromFile = XmlObjectSerializer.Default.DeserializeFromFile<Sample>(file);

            string text = XmlObjectSerializer.Default.SerializeToString(fromFile);
            Sample fromText = XmlObjectSerializer.Default.DeserializeFromString<Sample>(text);

            Assert.Equal("Woods", fromText.Name);
            Assert.Equal(3, fromText.Count);
        }
    }
}

/*
 * Tests the package builder end to end on real files. Creator sets valid default properties and
 * lets each test change one of them. Run then drives the creator and returns its return code. One
 * test takes apart the written package: a four-byte certificate length, the raw certificate, an
 * RSA signature and the signed part. The other tests check the return code of each refused input.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Seldelio.ZENDAVIK.DeveloperTools.CustomApplicationCreator;
using Xunit;
using static Seldelio.ZENDAVIK.DeveloperTools.CustomApplicationCreator.CustomApplicationCreator;

namespace cabuild.Tests
{
    public class CustomApplicationCreatorTests : IDisposable
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random temporary
        /// folder, which Dispose deletes with its contents.
        /// </summary>
        readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly byte[] input = { 1, 2, 3, 4, 5 };

        public void Dispose() => Directory.Delete(work, true);

        /// <summary>
        /// Writes the input file again on every call. The change runs last, so it overrides a
        /// single default and leaves the rest valid.
        /// </summary>
        CustomApplicationCreator Creator(Action<Properties> change = null)
        {
            string inputFile = Path.Combine(work, "app.bin");
            File.WriteAllBytes(inputFile, input);
            var cac = new CustomApplicationCreator();
            Properties p = cac.WorkingProperties;
            p.InputFile = inputFile;
            p.OutputFile = Path.Combine(work, "app.pvsgapp");
            p.CertificatePath = Path.Combine(Here, "developer.pfx");
            p.CertificatePassword = "developer";
            p.Name = "Example";
            p.Description = "An example application";
            p.RawType = 1;
            p.VersionMajor = 1;
            change?.Invoke(p);
            return cac;
        }

        ProgramReturnCodes Run(Action<Properties> change) => Creator(change).Run();

        [Fact]
        public void RunWritesASignedPackage()
        {
            Assert.Equal(ProgramReturnCodes.Success, Creator().Run());

            byte[] package = File.ReadAllBytes(Path.Combine(work, "app.pvsgapp"));
            var developer = new X509Certificate2(Path.Combine(Here, "developer.pfx"), "developer");
            byte[] certData = developer.GetRawCertData();
            Assert.Equal(certData.Length, BitConverter.ToInt32(package, 0));
            Assert.Equal(certData, package.Skip(4).Take(certData.Length));

            var key = (RSACryptoServiceProvider)developer.PublicKey.Key;
            // The signature length is the key size in bytes; with a 2048-bit key the signature
            // takes 256 bytes, and the signed part starts 256 bytes after the certificate.
            int signatureStart = 4 + certData.Length, signedStart = signatureStart + key.KeySize / 8;
            byte[] signature = package.Skip(signatureStart).Take(key.KeySize / 8).ToArray();
            byte[] signed = package.Skip(signedStart).ToArray();
            // VerifyData hashes its buffer with SHA-1 itself, so this passes only if the signature
            // covers the digest of the SHA-1 digest of the signed part.
            Assert.True(key.VerifyData(SHA1.Create().ComputeHash(signed), "SHA1", signature));
            // The signed part opens with a four-byte length that covers the bytes between it and
            // the input data.
            Assert.Equal(signed.Length - 4 - input.Length, BitConverter.ToInt32(signed, 0));
            Assert.Equal(input, signed.Skip(signed.Length - input.Length));

            // Writing into a folder that is never created must fail with FailedToSignData, and no
            // success message may be printed.
            string shown = ProgramTests.CaptureConsole(() => Assert.Equal(ProgramReturnCodes.FailedToSignData,
                Run(p => p.OutputFile = Path.Combine(work, "missing", "app.pvsgapp"))));
            Assert.DoesNotContain("SUCCESS", shown);
        }

        [Fact]
        public void RunChecksItsInputs()
        {
            // Types 0 and 3 bracket the accepted type 1, so both are refused.
            Assert.Equal(ProgramReturnCodes.InvalidTypeSpecified, Run(p => p.RawType = 0));
            Assert.Equal(ProgramReturnCodes.InvalidTypeSpecified, Run(p => p.RawType = 3));
            Assert.Equal(ProgramReturnCodes.InputDataMissing, Run(p => p.Name = ""));
            Assert.Equal(ProgramReturnCodes.InputFilesMissing, Run(p => p.InputFile = Path.Combine(work, "missing.bin")));
            Assert.Equal(ProgramReturnCodes.BadFileExtension, Run(p => p.OutputFile = Path.Combine(work, "app.zip")));
        }

        [Fact]
        public void RunChecksTheCertificate()
        {
            Assert.Equal(ProgramReturnCodes.FailedToOpenCertificate, Run(p => p.CertificatePassword = "wrong"));
            // These certificate files are read from the test's output folder.
            Assert.Equal(ProgramReturnCodes.CertificateNotCapableOfSigning, Run(p => p.CertificatePath = Path.Combine(Here, "developer-nokey.pfx")));
            Assert.Equal(ProgramReturnCodes.BadCertificateChain, Run(p => p.CertificatePath = Path.Combine(Here, "selfsigned.pfx")));
        }
    }
}

/*
 * Packages an input file into a signed application container. Run validates the settings in
 * WorkingProperties, builds and serialises a Metadata record, loads a .pfx certificate and checks
 * its chain against two embedded certificates. BuildOutputFile then writes the result: the
 * certificate length, the raw certificate and an RSA signature, followed by the signed block. The
 * signed block holds the metadata length, the metadata and the input file bytes. Each failure Run
 * detects is printed with its text from ReturnCodeLookup and returned as a ProgramReturnCodes
 * value. WorkingProperties must be filled before Run is called, and Run rewrites its relative
 * paths to absolute ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.CustomApplicationTypes;

namespace Seldelio.ZENDAVIK.DeveloperTools.CustomApplicationCreator
{
    class CustomApplicationCreator
    {
        /// <summary>
        /// Only Success is given a value, so the other members take 1 to 13 in declaration order
        /// (InvalidTypeSpecified is 13), and inserting a member renumbers every member after it.
        /// </summary>
        internal enum ProgramReturnCodes
        {
            Success = 0,
            GeneralFailure,
            UnknownInputArgument,
            BadArgumentFormat,
            InputDataMissing,
            BadFileExtension,
            FailedToCreateMetadata,
            InputFilesMissing,
            FailedToOpenCertificate,
            CertificateNotCapableOfSigning,
            BadCertificateChain,
            NoToolLicence,
            FailedToSignData,
            InvalidTypeSpecified
        }

        /// <summary>
        /// Settings for one run, set before Run is called. Every string field must be non-empty,
        /// and RawType must be a defined Metadata.CoreType other than MajorCoreInvalid. The four
        /// version numbers are copied into the metadata without checks and stay 0 if never set.
        /// </summary>
        internal class Properties
        {
        internal string InputFile;
        internal string OutputFile;
        internal string CertificatePath;
        internal string CertificatePassword;
        internal string Name;
        internal string Description;
        internal int VersionMajor;                
        internal int VersionMinor;
        internal int VersionBuild;
        internal int VersionIssue;
        internal int RawType;
        }

        /// <summary>
        /// Message text for each code, printed by Run on failure. The indexer throws
        /// KeyNotFoundException for a code with no entry, so a new enum member needs a matching
        /// line here.
        /// </summary>
        internal static Dictionary<ProgramReturnCodes, string> ReturnCodeLookup = new Dictionary<ProgramReturnCodes, string>
        {
            { ProgramReturnCodes.Success, "Success." },
            { ProgramReturnCodes.GeneralFailure, "A general failure occurred, but no further detail is available." },
            { ProgramReturnCodes.UnknownInputArgument, "One or more arguments were not recognised." },
            { ProgramReturnCodes.BadArgumentFormat, "The argument(s) supplied were invalid." },
            { ProgramReturnCodes.InputDataMissing, "One or more required input data components were missing." },
            { ProgramReturnCodes.BadFileExtension, "Incorrect file extension specified." },
            { ProgramReturnCodes.FailedToCreateMetadata, "The application metadata could not be created." },
            { ProgramReturnCodes.InputFilesMissing, "One or more input files are missing." },
            { ProgramReturnCodes.FailedToOpenCertificate, "Failed to open the certificate for signing." },
            { ProgramReturnCodes.CertificateNotCapableOfSigning, "The supplied certificate cannot be used for signing purposes." },
            { ProgramReturnCodes.BadCertificateChain, "The certificate chain is invalid." },
            { ProgramReturnCodes.NoToolLicence, "You do not have a licence to use this tool." },
            { ProgramReturnCodes.FailedToSignData, "The application data signing failed." },
            { ProgramReturnCodes.InvalidTypeSpecified, "The application type specified is invalid." }

        };

        /// <summary>
        /// Read and written by Run: the three path fields are replaced by their absolute form
        /// before the files are checked.
        /// </summary>
        internal Properties WorkingProperties;

        internal CustomApplicationCreator()
        {
            WorkingProperties = new Properties();
        }


        /// <summary>
        /// Accepts the certificate only when two things hold. The built chain must have exactly
        /// three elements: the leaf, then the two certificates embedded below, in the order they
        /// are added. The only status reported must be UntrustedRoot, which is expected because the
        /// top certificate comes from ExtraStore rather than a trusted store. If the machine
        /// already trusts that root, ChainStatus is empty and the result is false. Any further
        /// problem, such as an expired certificate, adds a second status and also gives false.
        /// </summary>
        private bool ValidateCertificateChain(X509Certificate2 cert)
        {
            var chain = new X509Chain();
            // The order of these two adds matters: the loop below expects chain element 1 to match
            // this certificate and element 2 to match the next one.
            chain.ChainPolicy.ExtraStore.Add((new X509Certificate2(Convert.FromBase64String("MIIDnjCCAoagAwIBAgIULBxTyhrWY2PwRXVn7TEGOXFZ0kcwDQYJKoZIhvcNAQELBQAwTjExMC8GA1UECgwoU2VsZGVsaW8gRmVubm90b3IgQ29ycG9yYXRpb24gKHN0YW5kLWluKTEZMBcGA1UEAwwQU3RhbmQtaW4gUm9vdCBDQTAgFw0yNjEyMTAyMzI2MDRaGA8yMTI2MTExNjIzMjYwNFowXTExMC8GA1UECgwoU2VsZGVsaW8gRmVubm90b3IgQ29ycG9yYXRpb24gKHN0YW5kLWluKTEoMCYGA1UEAwwfU3RhbmQtaW4gQ3VzdG9tIEFwcGxpY2F0aW9ucyBDQTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAO0PzNUiTaGWtN7GTHgBks6Uec0+Pw5E+0yTDcfkOzKVWyTZpa0+vIro4qDmqk5NGTh5/YDDBZz0UYRFPg9N5eTNA7OeDPCf91UMoEHXw+Q9UkFC8eKNkBU/DpBe+OCx/OAjB7klsQaQVqRzmdL9O1AAChvdONWsmCCW0U9XCIZ+LNRmKOUSJCibqaQlmAhpeLAATEVI1Td8LObC1866chBF5/EOem3o+C969BBg3mWmvB3milO/EtekXNBYLWXKMZIjCvtAEfRYXHNhBbL81WMUfSxSrfjycBZlln8woSN60p8lPYI9gZUgXYWWCXwk4Eh79YNwrdt9wHRR5VoyxC8CAwEAAaNjMGEwDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMCAQYwHQYDVR0OBBYEFPJKACtgMHra4zbKLo/KMTcu7pRyMB8GA1UdIwQYMBaAFBhkRKhdX5PRisL8vZVm0zQVvDRMMA0GCSqGSIb3DQEBCwUAA4IBAQAitU2GF7bttfqU6hk42IJ+qHJ+/jZHAHZ00YGQq+1WiM0bHkj9UKFmUAjCawS17kWuCJKtoRMsVSyxDQxhpUeXlXV2NE7ZgIFG+QjJvw9b4bw7EJsN43R2lQNVfu8p2/sqsN7yxPe5h2GEYNzYXPuonR2mtdFSo6hJTWDl+JhYZgPFlRyd2d2XiUuAw3SeHJeeLwYLoheZwxCCze5w7W+Xp/PuppBGmcOK6p84Upjo+nLKuOPycDEYOGUo6ZVLZ4SzcTj0BB/t8YTjo/uWHXiVsW1M1KfqMIhdnNvuyOih9lbmIU0KvUPdqZso/hsVLpTFQxAIMnga53TPAwOkwPhP"))));
            chain.ChainPolicy.ExtraStore.Add((new X509Certificate2(Convert.FromBase64String("MIIDjzCCAnegAwIBAgIUPGQSeXxGYe/6whxD8KwpdMVOOrAwDQYJKoZIhvcNAQELBQAwTjExMC8GA1UECgwoU2VsZGVsaW8gRmVubm90b3IgQ29ycG9yYXRpb24gKHN0YW5kLWluKTEZMBcGA1UEAwwQU3RhbmQtaW4gUm9vdCBDQTAgFw0yNjEyMTAyMzI2MDNaGA8yMTI2MTExNjIzMjYwM1owTjExMC8GA1UECgwoU2VsZGVsaW8gRmVubm90b3IgQ29ycG9yYXRpb24gKHN0YW5kLWluKTEZMBcGA1UEAwwQU3RhbmQtaW4gUm9vdCBDQTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAK6zhbkWYBDu/dU7wUh4xX+hbNR/Psb1NNDG/CnAfPmYI9iHV2QaELS6WREXpSotb5wT8h1AP/JwgEpC7NUfK//78LKFdEebUZEHy0Mh/ldyVYthjDcMUq2laJmmOvvmbV+Iylz+5oqmuFuqidrLpjcmv3Eae0Q3OO1qklZZ8jJVVEMY9pasKrBEOyGc2YV9oQ7TOE5nOmsXpyG0hWVs80zZNrDQP1Tx4n5BwZG2FPeyKZ4TPYQ/q8sAy7N0bj/7aioFH7W0SBBeja3p8fEeTMPDC6wlZCBUlIqA0vsQ2FNiLRpJnfY7HB2EJXEYnn2+STeYpUskbocd5LVpnihGeDkCAwEAAaNjMGEwHQYDVR0OBBYEFBhkRKhdX5PRisL8vZVm0zQVvDRMMB8GA1UdIwQYMBaAFBhkRKhdX5PRisL8vZVm0zQVvDRMMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgEGMA0GCSqGSIb3DQEBCwUAA4IBAQAndBih6sLCs6gcH6btBiS8Pc8pq6mJWlUwjg6+Fca5bkdL+ZlnDUShRcMO3O1o/FZV+PvUiNkkfgCW0bcl25lRpmAG3NKX0lMi4WuxljQ2Mf8ugkntiF/CUXlp0oj9l9iNnsIjnB1rgWR1ZBcKgWgDX0s2wvAwurixx77XugrB00YEVLn73ZRiBaNAj6fH646Bkg/omB40o7KYwgsV47ofr/RMQGysunJJ426U0stfYW4eyHHbsFc+XDkO/co534E+wzyk/wk4CpTvEQ0LsCAhaJwFt813G/q1bU55/Ha7LB+2259YdYA1C/d04UNwL1EnS+VHvCWLA2qPVSHlPAwc"))));
            // Revocation is not checked and wrong key usage is ignored, so neither can add a
            // status entry; RevocationFlag has no effect while RevocationMode is NoCheck.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;            

            // The Boolean result of Build is not used; the decision is made from ChainStatus and
            // ChainElements, which are filled even when Build returns false.
            chain.Build(cert);

            if(chain.ChainStatus.Length == 1)
            {
                if(chain.ChainStatus.First().Status == X509ChainStatusFlags.UntrustedRoot)
                {
                    // With two extra certificates this requires exactly three elements; any other
                    // count is rejected.
                    if(chain.ChainElements.Count != (chain.ChainPolicy.ExtraStore.Count + 1))
                    {
                        return false;
                    }

                    // Element 0 is the leaf and is not compared; for example, element 2 must have
                    // the same thumbprint as ExtraStore[1].
                    for(int i=1; i<chain.ChainElements.Count; i++)
                    {
                        if(chain.ChainElements[i].Certificate.Thumbprint != chain.ChainPolicy.ExtraStore[i-1].Thumbprint)
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Converts a relative file path to an absolute one, if required.
        /// </summary>
        private void ConvertPath(string path, out string absolutePath)
        {
            // A relative path is resolved against the folder holding the executing assembly, not
            // the current working directory. Run passes the same field as both input and out
            // target, which works because path is copied in before absolutePath is assigned.
            if(Path.IsPathRooted(path) == true)
            {
                absolutePath = path;
            }
            else
            {
                absolutePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), path);
            }
        }

        /// <summary>
        /// Assembles the whole output in memory and only then creates the file, so a failure while
        /// signing leaves an existing output file untouched. Opening or reading the input happens
        /// outside the try below, so those exceptions reach the catch in Run. Example: 120 bytes of
        /// metadata, a 5000-byte input, a 900-byte certificate and a 2048-bit key give a 5124-byte
        /// signed block and a 6284-byte file (4 + 900 + 256 + 5124).
        /// </summary>
        private ProgramReturnCodes BuildOutputFile(X509Certificate2 cert, byte[] metadata)
        {
            using (FileStream inputFile = File.OpenRead(WorkingProperties.InputFile))
            using (MemoryStream stage1Stream = new MemoryStream())
            {
                // The signed block starts with the first four bytes ByteStuffing returns for the
                // metadata length, followed by the metadata itself.
                stage1Stream.Write(ByteStuffing.PrimitiveToLittleArray((uint)(metadata.Length)).ToArray(), 0, 4);
                stage1Stream.Write(metadata, 0, metadata.Length);

                int bytesRead = 0;

                // Copies the input in 1024-byte chunks. The last Read returns 0, writes nothing
                // and ends the loop, so an empty input file gives a block of just the prefix and
                // the metadata.
                do
                {
                    byte[] buffer = new byte[1024];
                    bytesRead = inputFile.Read(buffer, 0, buffer.Length);
                    stage1Stream.Write(buffer, 0, bytesRead);
                }
                while (bytesRead > 0);

                using (var outputStream = new MemoryStream())
                {
                    // Writing left the position at the end, and ComputeHash reads from the current
                    // position, so without this seek the hash would cover no data.
                    stage1Stream.Seek(0, SeekOrigin.Begin);

                    try
                    {
                        var msHash = (HashAlgorithm)CryptoConfig.CreateFromName("SHA1");
                        byte[] stage1Hash = msHash.ComputeHash(stage1Stream);
                        // SignData hashes its input again with SHA1 before signing, so the
                        // signature covers the SHA1 of stage1Hash rather than the block itself,
                        // and a checker must hash twice. A private key that is not an
                        // RSACryptoServiceProvider makes the cast throw, which the catch turns
                        // into FailedToSignData.
                        byte[] signedData = ((RSACryptoServiceProvider)cert.PrivateKey).SignData(stage1Hash, "SHA1");
                        byte[] certData = cert.GetRawCertData();

                        // Header layout: four-byte certificate length, raw certificate, then the
                        // signature with no length prefix. The signature's size equals the key
                        // size in bytes (256 for a 2048-bit key), so a reader derives it from the
                        // certificate's public key.
                        outputStream.Write(ByteStuffing.PrimitiveToLittleArray((uint)(certData.Length)).ToArray(), 0, 4);
                        outputStream.Write(certData, 0, certData.Length);
                        outputStream.Write(signedData, 0, signedData.Length);

                        // Hashing read the block to its end, so it is rewound again before being
                        // copied after the signature.
                        stage1Stream.Seek(0, SeekOrigin.Begin);

                        bytesRead = 0;

                        do
                        {
                            byte[] buffer = new byte[1024];
                            bytesRead = stage1Stream.Read(buffer, 0, buffer.Length);
                            outputStream.Write(buffer, 0, bytesRead);
                        }
                        while (bytesRead > 0);

                        // Rewinds the assembled output so the copy into the file starts at its
                        // first byte.
                        outputStream.Seek(0, SeekOrigin.Begin);

                        // File.Create truncates an existing file; a failure creating or writing it
                        // is also reported as FailedToSignData.
                        using (FileStream outputFile = File.Create(WorkingProperties.OutputFile))
                        {
                            bytesRead = 0;

                            do
                            {
                                byte[] buffer = new byte[1024];
                                bytesRead = outputStream.Read(buffer, 0, buffer.Length);
                                outputFile.Write(buffer, 0, bytesRead);
                            }
                            while (bytesRead > 0);
                        }
                    }
                    catch (Exception)
                    {
                        return ProgramReturnCodes.FailedToSignData;
                    }
                }
            }

            return ProgramReturnCodes.Success;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure is printed and returned. The order
        /// is: type, required strings, path conversion, file existence, extensions, metadata,
        /// certificate load, private key, chain, then the build. Only the input file and the
        /// certificate must exist; the output file is created.
        /// </summary>
        internal ProgramReturnCodes Run()
        {
            // Enum.IsDefined accepts only declared values, so a number that falls between members
            // is rejected; MajorCoreInvalid is declared but excluded explicitly.
            if (Enum.IsDefined(typeof(Metadata.CoreType), WorkingProperties.RawType) == true && WorkingProperties.RawType != (int)Metadata.CoreType.MajorCoreInvalid)
            {
                if (string.IsNullOrEmpty(WorkingProperties.InputFile) == false &&
                    string.IsNullOrEmpty(WorkingProperties.OutputFile) == false &&
                    string.IsNullOrEmpty(WorkingProperties.CertificatePath) == false &&
                    string.IsNullOrEmpty(WorkingProperties.CertificatePassword) == false &&
                    string.IsNullOrEmpty(WorkingProperties.Name) == false &&
                    string.IsNullOrEmpty(WorkingProperties.Description) == false
                    )
                {
                    // Conversion follows the emptiness check, so an empty path never reaches
                    // Path.Combine.
                    ConvertPath(WorkingProperties.InputFile, out WorkingProperties.InputFile);
                    ConvertPath(WorkingProperties.OutputFile, out WorkingProperties.OutputFile);
                    ConvertPath(WorkingProperties.CertificatePath, out WorkingProperties.CertificatePath);
                    
                    if (File.Exists(WorkingProperties.InputFile) == true &&
                        File.Exists(WorkingProperties.CertificatePath) == true)
                    {
                        // The comparison is ordinal and case-sensitive, and GetExtension includes
                        // the dot, so an output named "out.PVSGAPP" or a certificate named
                        // "key.PFX" gets BadFileExtension.
                        if (Path.GetExtension(WorkingProperties.OutputFile) == ".pvsgapp" &&
                            Path.GetExtension(WorkingProperties.CertificatePath) == ".pfx")
                        {
                            var md = new Metadata();

                            md.Name = WorkingProperties.Name;
                            md.Description = WorkingProperties.Description;
                            md.VersionMajor = WorkingProperties.VersionMajor;
                            md.VersionMinor = WorkingProperties.VersionMinor;
                            md.VersionBuild = WorkingProperties.VersionBuild;
                            md.VersionIssue = WorkingProperties.VersionIssue;
                            // BuildDate is the local time encoded by ToBinary, so two runs on the
                            // same input yield different metadata, and therefore different
                            // signatures and output bytes.
                            md.BuildDate = DateTime.Now.ToBinary();
                            md.Type = (Metadata.CoreType)WorkingProperties.RawType;

                            int metadataLength = 0;
                            // Only a null return counts as failure; BuildOutputFile takes the
                            // length prefix from metadata.Length.
                            byte[] metadata = Metadata.Serialise(md, ref metadataLength);

                            if (metadata != null)
                            {
                                // This catch-all covers loading the certificate, chain validation
                                // and BuildOutputFile. A wrong password, an unreadable .pfx, or an
                                // exception escaping BuildOutputFile, such as an error reading the
                                // input file, is therefore reported as FailedToOpenCertificate.
                                try
                                {
                                    var cert = new X509Certificate2(WorkingProperties.CertificatePath, WorkingProperties.CertificatePassword);

                                    // A .pfx without a private key can still be opened but cannot
                                    // sign, so it gets its own code.
                                    if (cert.HasPrivateKey == true)
                                    {
                                        if (ValidateCertificateChain(cert) == true)
                                        {
                                            ProgramReturnCodes result = BuildOutputFile(cert, metadata);
                                            if (result == ProgramReturnCodes.Success)
                                            {
                                                Console.WriteLine("CustomApplicationCreator SUCCESS.");
                                            }
                                            else
                                            {
                                                Console.WriteLine("CustomApplicationCreator ERROR: {0}:{1}", result, ReturnCodeLookup[result]);
                                            }
                                            return result;
                                        }
                                        else
                                        {
                                            Console.WriteLine("CustomApplicationCreator ERROR: {0}:{1}", ProgramReturnCodes.BadCertificateChain, ReturnCodeLookup[ProgramReturnCodes.BadCertificateChain]);
                                            return ProgramReturnCodes.BadCertificateChain;
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("CustomApplicationCreator ERROR: {0}:{1}", ProgramReturnCodes.CertificateNotCapableOfSigning, ReturnCodeLookup[ProgramReturnCodes.CertificateNotCapableOfSigning]);
                                        return ProgramReturnCodes.CertificateNotCapableOfSigning;
                                    }
                                }
                                catch
                                {
                                    Console.WriteLine("CustomApplicationCreator ERROR: {0}:{1}", ProgramReturnCodes.FailedToOpenCertificate, ReturnCodeLookup[ProgramReturnCodes.FailedToOpenCertificate]);
                                    return ProgramReturnCodes.FailedToOpenCertificate;
                                }                                
                            }
                            else
                            {
                                Console.WriteLine("CustomApplicationCreator ERROR: {0}:{1}", ProgramReturnCodes.FailedToCreateMetadata, ReturnCodeLookup[ProgramReturnCodes.FailedToCreateMetadata]);
                                return ProgramReturnCodes.FailedToCreateMetadata;
                            }
                        }
                        else
                        {
                            Console.WriteLine("CustomApplicationCreator ERROR: {0}:{1}", ProgramReturnCodes.BadFileExtension, ReturnCodeLookup[ProgramReturnCodes.BadFileExtension]);
                            return ProgramReturnCodes.BadFileExtension;
                        }
                    }
                    else
                    {
                        // Prints both resolved absolute paths so the user can see which locations
                        // were checked.
                        Console.WriteLine("CustomApplicationCreator ERROR: {0}:{1}", ProgramReturnCodes.InputFilesMissing, ReturnCodeLookup[ProgramReturnCodes.InputFilesMissing]);
                        Console.WriteLine("InputFile: {0}", WorkingProperties.InputFile);
                        Console.WriteLine("InputFile: {0}", WorkingProperties.CertificatePath);
                        return ProgramReturnCodes.InputFilesMissing;
                    }
                }
                else
                {
                    Console.WriteLine("CustomApplicationCreator ERROR: {0}:{1}", ProgramReturnCodes.InputDataMissing, ReturnCodeLookup[ProgramReturnCodes.InputDataMissing]);
                    return ProgramReturnCodes.InputDataMissing;
                }
            }
            else
            {
                Console.WriteLine("CustomApplicationCreator ERROR: {0}:{1}", ProgramReturnCodes.InvalidTypeSpecified, ReturnCodeLookup[ProgramReturnCodes.InvalidTypeSpecified]);
                return ProgramReturnCodes.InvalidTypeSpecified;
            }
        }
    }
}

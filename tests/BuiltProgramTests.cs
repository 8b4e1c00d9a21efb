/*
 * Opens the built TelviLor.exe, reads the entry names in its embedded WPF resource bundle, and
 * checks that the listed images and the compiled main window are there and that both test configs
 * point uploads at the placeholder server address.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Resources;
using Xunit;

public class BuiltProgramTests
{
    /// <summary>
    /// Four levels up from the test assembly's folder, then into the program's Debug net48 output.
    /// </summary>
    static readonly string Output = Path.Combine(
        Path.GetDirectoryName(typeof(BuiltProgramTests).Assembly.Location), "..", "..", "..", "..", "src", "bin", "Debug", "net48");

    [Fact]
    public void ProgramCarriesTheImagesItResolvesAndTheConfigsConfigureUploads()
    {
        var names = new List<string>();
        using (var pe = new PEReader(File.OpenRead(Path.Combine(Output, "TelviLor.exe"))))
        {
            var md = pe.GetMetadataReader();
            var resource = md.ManifestResources.Select(md.GetManifestResource)
                .Single(r => md.GetString(r.Name) == "TelviLor.g.resources");
            // The manifest offset is relative to the CLI resources directory, and the data there
            // begins with a four-byte length, which is read next.
            var blob = pe.GetSectionData(pe.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress + (int)resource.Offset).GetReader();
            using (var reader = new ResourceReader(new MemoryStream(blob.ReadBytes(blob.ReadInt32()))))
            {
                IDictionaryEnumerator entries = reader.GetEnumerator();
                while (entries.MoveNext())
                {
                    names.Add((string)entries.Key);
                }
            }
        }
        // Extra resources are allowed, but each listed name must appear.
        Assert.Subset(new HashSet<string>(names), new HashSet<string> {
            "relayon.png", "relayoff.png", "soundon.png", "soundoff.png", "garnenor/soundoff.png", "garnenor/redo.png",
            "telvilor/mainwindow.baml" });

        // UploadFiles points the device at this PC by replacing 192.168.4.10 in the file.
        foreach (var config in new[] { "dome_test.json", "position_test.json" })
        {
            // The match is on the exact text, spacing included.
            Assert.Contains("\"server_name\": \"json://192.168.4.10:8080/\"", File.ReadAllText(Path.Combine(Output, config)));
        }
    }
}

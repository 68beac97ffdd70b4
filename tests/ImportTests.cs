/*
 * These tests cover codec import in RuntimeSupport and the DiscExtract tool. A zip holds the codec
 * DLL under a subfolder beside another entry. Archive builds a one-member file in DiscExtract's
 * layout, with KnownVector as the packed data. The checks are that Codec throws until an import
 * succeeds, that the import copies the DLL byte for byte to data/codec/MVI2.dll, that an archive
 * without it is refused, and that DiscExtract self-tests, extracts and then declines a second run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace MovieSeeD.Tests;

public class ImportTests {
    static readonly byte[] KnownVector={0,4,0x82,0x24,0x25,0x8f,0x80,0x7f};// DiscExtract's: expands to "AIAIAIAIAIAIA"

    // An InstallShield 3 archive with one member, laid out as DiscExtract reads it.
    static string Archive(){
        string name="SIRIUS.TXT";
        // The size is a 64-byte header, then the 8 packed bytes, then one 30-byte directory entry
        // followed by the 10-character name.
        var archive=new byte[64+KnownVector.Length+30+name.Length];
        new byte[]{0x13,0x5d,0x65,0x8c,0x3a,0x01,0x02,0x00}.CopyTo(archive,0);
        BitConverter.GetBytes((ushort)1).CopyTo(archive,12);
        int directory=64+KnownVector.Length;
        // Offset 51 holds where the directory starts: 64+8 = 72.
        BitConverter.GetBytes(directory).CopyTo(archive,51);
        KnownVector.CopyTo(archive,64);
        // 13 is the length of the expanded text the extraction test expects; the next two fields
        // give the packed length 8 and the data offset 64.
        BitConverter.GetBytes(13).CopyTo(archive,directory+3);
        BitConverter.GetBytes(KnownVector.Length).CopyTo(archive,directory+7);
        BitConverter.GetBytes(64).CopyTo(archive,directory+11);
        // The entry length is 30+10 = 40; the name length sits at +29 and the name bytes at +30.
        BitConverter.GetBytes((ushort)(30+name.Length)).CopyTo(archive,directory+23);
        archive[directory+29]=(byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(archive,directory+30);
        string path=Path.Combine(Fixture.Temporary(),"DATA.1");File.WriteAllBytes(path,archive);return path;
    }
    [Fact]
    public void CodecIsImportedFromAZip(){
        string root=Fixture.Root(false);
        // Root(false) imports no codec, so Codec must fail with a message pointing to the import.
        var missing=Assert.Throws<Exception>(()=>RuntimeSupport.Codec(root));
        Assert.Contains("Import original codec",missing.Message);
        string zip=Path.Combine(Fixture.Temporary(),"codec.zip");
        using(var archive=ZipFile.Open(zip,ZipArchiveMode.Create)){
            // The extra entry and the folder path show the import still finds the DLL, which comes
            // out under the name MVI2.dll.
            archive.CreateEntry("README.TXT");
            archive.CreateEntryFromFile(Fixture.CodecStandIn,"sirius/MVI2.dll");
        }
        RuntimeSupport.ImportCodec(root,zip);
        Assert.Equal(Path.Combine(root,"data","codec","MVI2.dll"),RuntimeSupport.Codec(root));
        Assert.Equal(File.ReadAllBytes(Fixture.CodecStandIn),File.ReadAllBytes(RuntimeSupport.Codec(root)));
    }
    [Fact]
    public void InstallShieldArchiveWithoutCodecIsRefused(){
        string root=Fixture.Root(false);
        // The archive's only member is SIRIUS.TXT; Codec still throws afterwards, so the refused
        // import installed nothing.
        var refused=Assert.Throws<Exception>(()=>RuntimeSupport.ImportCodec(root,Archive()));
        Assert.Contains("holds no Sirius codec",refused.Message);
        Assert.Throws<Exception>(()=>RuntimeSupport.Codec(root));
    }
    [Fact]
    public void DiscExtractTestsItselfAndRefusesToOverwrite(){
        // "--test" runs the tool's own check and must return 0.
        Assert.Equal(0,DiscExtract.Main(new[]{"--test"}));
        string archive=Archive(),output=Fixture.Temporary();
        Assert.Equal(0,DiscExtract.Main(new[]{archive,output}));
        Assert.Equal("AIAIAIAIAIAIA",File.ReadAllText(Path.Combine(output,"SIRIUS.TXT")));
        // Extracting again into the same folder, where SIRIUS.TXT now exists, must return 1.
        Assert.Equal(1,DiscExtract.Main(new[]{archive,output}));
    }
}

/*
 * Names the Python command, finds the imported codec, and imports one from a file. ImportCodec
 * gathers named byte blobs from a DLL, a zip or self-extracting archive, or an InstallShield
 * archive, keeps the first blob containing the DriverProc name, and stores it as the only file in
 * the codec folder, where Codec later finds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace MovieSeeD;

static class RuntimeSupport {
    public static string Python(string root)=>Environment.OSVersion.Platform==PlatformID.Win32NT?"python":"python3";
    static string CodecFolder(string root)=>Path.Combine(root,"data","codec");
    public static string Codec(string root){
        string folder=CodecFolder(root);
        // Any file in the folder counts; a missing or empty folder raises the error.
        string? codec=Directory.Exists(folder)?Directory.GetFiles(folder).FirstOrDefault():null;
        return codec??throw new Exception("The original Sirius NT 5.02 codec is not imported yet. Use File → Import original codec… and select the codec, its zip or self-extracting installer, or the disc's InstallShield .1 archive.");
    }
    public static void ImportCodec(string root,string file){
        // A unique folder for each call, used only for expanded .1 archives and removed in finally
        // whether or not the import succeeds.
        string temporary=Path.Combine(Path.GetTempPath(),"movieseed-import-"+Guid.NewGuid().ToString("N"));
        try{
            var candidates=new List<KeyValuePair<string,byte[]>>();
            string extension=Path.GetExtension(file).ToLowerInvariant();
            if(extension==".dll")candidates.Add(new KeyValuePair<string,byte[]>(Path.GetFileName(file),File.ReadAllBytes(file)));
            else if(extension==".zip"||extension==".exe"){
                // An .exe that cannot be read as a zip throws InvalidDataException, which is
                // swallowed, so the call ends in the no-codec error instead.
                try{
                    using var zip=ZipFile.OpenRead(file);
                    // Entries with empty names are folders.
                    foreach(var entry in zip.Entries.Where(e=>e.Name.Length>0)){
                        using var stream=entry.Open();using var copy=new MemoryStream();stream.CopyTo(copy);
                        candidates.Add(new KeyValuePair<string,byte[]>(entry.Name,copy.ToArray()));
                    }
                }catch(InvalidDataException){}
            }else if(extension==".1"){
                // A nonzero return from the extractor counts as failure.
                if(DiscExtract.Main(new[]{file,temporary})!=0)throw new Exception("The InstallShield archive "+Path.GetFileName(file)+" could not be expanded.");
                foreach(string member in Directory.GetFiles(temporary))candidates.Add(new KeyValuePair<string,byte[]>(Path.GetFileName(member),File.ReadAllBytes(member)));
            }
            byte[] export=Encoding.ASCII.GetBytes("DriverProc");
            foreach(var candidate in candidates){
                if(!Contains(candidate.Value,export))continue;
                string folder=CodecFolder(root);
                // Wiping the folder first leaves the new codec as the only file Codec can return.
                if(Directory.Exists(folder))Directory.Delete(folder,true);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder,candidate.Key),candidate.Value);
                return;
            }
            // Also reached for unrecognised extensions, since they add no candidates.
            throw new Exception(Path.GetFileName(file)+" holds no Sirius codec (no Video for Windows DriverProc export was found).");
        }finally{if(Directory.Exists(temporary))Directory.Delete(temporary,true);}
    }
    /// <summary>
    /// Byte-by-byte search that returns true at the first offset where every pattern byte matches.
    /// </summary>
    static bool Contains(byte[] data,byte[] pattern){
        for(int i=0;i+pattern.Length<=data.Length;i++){
            int j=0;while(j<pattern.Length&&data[i+j]==pattern[j])j++;
            if(j==pattern.Length)return true;
        }
        return false;
    }
}

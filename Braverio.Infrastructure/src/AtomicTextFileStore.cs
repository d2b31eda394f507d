/*
 * Reads a UTF-8 text file, returning a fallback when the file is missing. Replaces a file by
 * writing a uniquely named temporary file beside it and then moving that file over the target.
 */
using System.IO;
using System.Text;

namespace Braverio.Infrastructure;

public sealed class AtomicTextFileStore
{
    public string Read(string path,string fallback="") => File.Exists(path)?File.ReadAllText(path,Encoding.UTF8):fallback;
    public void Write(string path,string content)
    {
        var fullPath=Path.GetFullPath(path); var directory=Path.GetDirectoryName(fullPath); if(!string.IsNullOrWhiteSpace(directory))Directory.CreateDirectory(directory);
        var temporary=fullPath+".tmp-"+Guid.NewGuid().ToString("N");
        // The finally deletes the temporary file only when the move did not take it away.
        try { File.WriteAllText(temporary,content??"",new UTF8Encoding(false)); File.Move(temporary,fullPath,true); }
        finally { if(File.Exists(temporary))File.Delete(temporary); }
    }
}

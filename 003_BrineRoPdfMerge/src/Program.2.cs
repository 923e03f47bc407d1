/*
 * Merges PDF files into one new PDF and runs background plot jobs from a manifest. Main has three
 * modes: a background job, a PC3 plotter rewrite, or a merge driven by an output path and a list
 * of input paths. In merge mode every error is caught and written to an optional log, and the exit
 * code is 0 or 1. The background job runs the console process, checks which sheet PDFs appeared,
 * and optionally merges them through the same Merge routine. It then writes result.txt and can
 * show a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BrineRo.PdfMerge {
  internal static class Program {
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner,string text,string caption,uint type);

    [STAThread]
    private static int Main(string[] args) {
      // Declared outside the try so the catch can still log. Setting it to null before a throw
      // stops the error from being written over a file that must not be touched.
      string logPath=null;
      try{
        if(args.Length==2&&args[0]=="--background-job")return RunBackgroundJob(args[1],true);
        if(args.Length==3&&args[0]=="--silent-pc3"){CreateSilentPlotter(args[1],args[2]);return 0;}
        string output=null,list=null;bool isJob=false;
        // Arguments come in name/value pairs. For example, "--output a.pdf --list b.txt" reads
        // pair (0,1), then (2,3). An odd count throws, and any name seen twice throws.
        for(int i=0;i<args.Length;i++){
          if(i+1>=args.Length)throw new ArgumentException("Expected --output, --list and optional --log paths.");
          string name=args[i],value=args[++i];
          if(name=="--output"&&output==null)output=value;
          else if(name=="--list"&&list==null)list=value;
          else if(name=="--job"&&list==null){list=value;isJob=true;}
          else if(name=="--log"&&logPath==null)logPath=value;
          else throw new ArgumentException("Unknown or repeated argument: "+name);
        }
        // A job file holds the output path on its first line and the input paths on the lines
        // after it, so --job takes the place of both --output and --list.
        if(isJob){
          if(output!=null)throw new ArgumentException("Use either --job or --output with --list.");
          using(StreamReader job=new StreamReader(list,System.Text.Encoding.UTF8,true))output=job.ReadLine();
        }
        if(String.IsNullOrEmpty(output)||list==null)
          throw new ArgumentException("Usage: RalneVex --output merged.pdf --list sheets.txt [--log result.txt]");
        // The log is created with CreateNew, so an existing file is rejected here rather than
        // overwritten. A log path equal to the output or the list is refused.
        if(logPath!=null){logPath=Path.GetFullPath(logPath);
          if(File.Exists(logPath))throw new IOException("Log file already exists.");
          if(String.Equals(logPath,Path.GetFullPath(output),StringComparison.OrdinalIgnoreCase)||
             String.Equals(logPath,Path.GetFullPath(list),StringComparison.OrdinalIgnoreCase)){
             logPath=null;throw new ArgumentException("Log must be separate from PDF and input list.");}}

        List<string> inputs=new List<string>();
        using(StreamReader reader=new StreamReader(list,System.Text.Encoding.UTF8,true)){
          // In job mode the first line is the output path and is skipped here.
          if(isJob)reader.ReadLine();
          string line;
          while((line=reader.ReadLine())!=null){
            // Blank lines are ignored. Every other line becomes an absolute path, resolved against
            // the current directory.
            if(line.Length==0)continue;
            string full=Path.GetFullPath(line);
            if(logPath!=null&&String.Equals(logPath,full,StringComparison.OrdinalIgnoreCase)){
              logPath=null;throw new ArgumentException("Log cannot be an input PDF.");}
            inputs.Add(full);
          }
        }
        int pages=Merge(inputs,output);
        WriteLog(logPath,"OK: "+inputs.Count+" file(s), "+pages+" page(s).\r\n"+Path.GetFullPath(output));
        return 0;
      }catch(Exception error){
        WriteLog(logPath,"ERROR: "+error.Message);
        return 1;
      }
    }

    internal static int RunBackgroundJob(string manifest,bool showResults){
      string[] lines=File.ReadAllLines(manifest,System.Text.Encoding.Unicode);
      if(lines.Length<9)throw new InvalidDataException("Incomplete background plot job.");
      string accoreconsole=lines[0],input=lines[1],command=lines[2],output=lines[3],mergePath=lines[4];
      bool openResults=(lines[5]=="1");string status=lines[6],cleanupPath=lines[7];
      string console=Path.Combine(Path.GetDirectoryName(manifest),"console.log");
      string result=Path.Combine(Path.GetDirectoryName(manifest),"result.txt");
      List<string> sheets=new List<string>();
      bool merged=false;
      int layoutCount=lines.Length-8,exitCode=1;string message;
      try{
        var start=new ProcessStartInfo(accoreconsole,
          "/i \""+input+"\" /s \""+command+"\" /l en-US");
        start.UseShellExecute=false;start.CreateNoWindow=true;
        start.WindowStyle=ProcessWindowStyle.Hidden;
        start.WorkingDirectory=Path.GetDirectoryName(input);
        start.RedirectStandardOutput=true;start.RedirectStandardError=true;
        start.StandardOutputEncoding=System.Text.Encoding.Unicode;
        start.StandardErrorEncoding=System.Text.Encoding.Unicode;
        using(StreamWriter writer=new StreamWriter(console,false,System.Text.Encoding.Unicode))
        using(Process process=new Process{StartInfo=start}){
          // Both handlers can run on different threads at the same time, so each write locks the
          // shared writer to keep lines from interleaving.
          process.OutputDataReceived+=delegate(object sender,DataReceivedEventArgs e){
            if(e.Data!=null)lock(writer)writer.WriteLine(e.Data);};
          process.ErrorDataReceived+=delegate(object sender,DataReceivedEventArgs e){
            if(e.Data!=null)lock(writer)writer.WriteLine(e.Data);};
          process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();
          process.WaitForExit();if(process.ExitCode!=0)throw new IOException("AutoCAD Core Console failed. See console.log.");
        }
        // A sheet counts as exported only if its file exists and is not empty.
        for(int i=8;i<lines.Length;i++)if(File.Exists(lines[i])&&new FileInfo(lines[i]).Length>0)sheets.Add(lines[i]);
        bool plotting=File.Exists(status)&&File.ReadAllText(status).Trim()=="OK";
        // Success needs both the status file reading exactly "OK" after trimming and every
        // expected sheet present. Only then is a merge attempted.
        bool success=plotting&&sheets.Count==layoutCount;
        message="Exported: "+sheets.Count+"/"+layoutCount+" sheets.";
        if(success&&mergePath.Length>0){try{Merge(sheets,mergePath);merged=true;
          message+="\r\nMerged PDF: "+Path.GetFileName(mergePath);}
          catch(Exception merge){message+="\r\nMerge failed: "+merge.Message;}}
        if(!success)message+="\r\nSome sheets failed. Merge skipped. See console.log.";
        exitCode=success&&(mergePath.Length==0||merged)?0:1;
      }catch(Exception error){message="Background plot failed: "+error.Message+"\r\nSee console.log.";}
      finally{
        // The input drawing and the cleanup file are deleted whatever the outcome. Delete errors
        // are ignored so they cannot hide the job result.
        try{File.Delete(input);}catch{}
        try{File.Delete(cleanupPath);}catch{}
      }
      message+="\r\n\r\nOutput folder:\r\n"+output;
      // The result is saved before any viewer or dialog is opened, so it exists even if those
      // steps block or fail. It is rewritten below with any notices.
      File.WriteAllText(result,message,System.Text.Encoding.UTF8);
      if(showResults){
        List<string> notices=new List<string>();
        if(sheets.Count>0){
          if(openResults)
            foreach(string path in (merged?new List<string>{mergePath}:sheets)){
              string notice=OpenResult(path);if(notice!=null)notices.Add(notice);}
          try{OpenOutputFolder(output);}
          catch(Exception folder){notices.Add("Could not open output folder: "+folder.Message);}
        }
        if(notices.Count>0)message+="\r\n\r\n"+String.Join("\r\n",notices.ToArray());
        if(exitCode!=0||notices.Count>0)message+="\r\n\r\nDetails: "+result;
        File.WriteAllText(result,message,System.Text.Encoding.UTF8);
        ShowCompletion(message,exitCode==0&&notices.Count==0);
      }
      return exitCode;
    }

    /// <summary>
    /// Opens a file with its associated application. Returns null on success, or a notice text
    /// instead of throwing.
    /// </summary>
    private static string OpenResult(string path){
      try{Process.Start(new ProcessStartInfo(path){UseShellExecute=true,
          WindowStyle=ProcessWindowStyle.Normal});return null;}
      catch(Exception error){
        return "Could not open "+path+": "+error.Message;
      }
    }

    internal static void OpenOutputFolder(string path){
      path=Path.GetFullPath(path);
      if(!Directory.Exists(path))throw new DirectoryNotFoundException(path);
      // Late-bound COM call to the shell's Open method. The finally releases the COM object even
      // if Open throws.
      Type shellType=Type.GetTypeFromProgID("Shell.Application",true);object shell=Activator.CreateInstance(shellType);
      try{shellType.InvokeMember("Open",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{path});}
      finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);}
    }

    internal static void ShowCompletion(string message,bool success){
      MessageBoxW(IntPtr.Zero,message,
        success?"BrineRo - Plot complete":"BrineRo - Plot needs attention",
        0x00050000|(success?0x00000040u:0x00000030u)); // TOPMOST|SETFOREGROUND|ICON
    }

    /// <summary>
    /// Copies a PC3 plotter file with its View_New_File option forced to FALSE, writing to a
    /// destination that must not already exist. The deflate data is read from offset 62, past the
    /// 60-byte header and two zlib header bytes. The last 4 bytes, the old Adler-32 trailer, are
    /// left out.
    /// </summary>
    internal static void CreateSilentPlotter(string source,string destination){
      const int HeaderLength=62;
      byte[] file=File.ReadAllBytes(source);
      if(file.Length<HeaderLength+4||!System.Text.Encoding.ASCII.GetString(file,0,16).StartsWith("PIAFILEVERSION"))
        throw new InvalidDataException("Unsupported PC3 header.");
      byte[] xml;
      using(MemoryStream compressed=new MemoryStream(file,HeaderLength,file.Length-HeaderLength-4))
      using(System.IO.Compression.DeflateStream inflate=new System.IO.Compression.DeflateStream(
          compressed,System.IO.Compression.CompressionMode.Decompress))
      using(MemoryStream outputXml=new MemoryStream()){inflate.CopyTo(outputXml);xml=outputXml.ToArray();}
      // Latin-1 maps each byte to exactly one character, so decoding and re-encoding keeps every
      // other byte of the XML unchanged.
      System.Text.Encoding latin=System.Text.Encoding.GetEncoding(28591);
      string text=latin.GetString(xml);
      System.Text.RegularExpressions.Regex option=new System.Text.RegularExpressions.Regex(
        "(name=\"View_New_File\\s+value=)(TRUE|FALSE)");
      // Exactly one match is required, so a file with none or several such options is rejected
      // rather than partly edited.
      if(option.Matches(text).Count!=1)throw new InvalidDataException("PDF plotter has no supported viewer option.");
      xml=latin.GetBytes(option.Replace(text,"${1}FALSE"));
      byte[] compressedXml;
      using(MemoryStream zlib=new MemoryStream()){
        // Rebuilds a zlib stream: the two header bytes, raw deflate data, then the big-endian
        // Adler-32 of the uncompressed XML. leaveOpen lets the trailer be written after the
        // deflate stream is flushed by disposal.
        zlib.WriteByte(0x78);zlib.WriteByte(0x9c);
        using(System.IO.Compression.DeflateStream deflate=new System.IO.Compression.DeflateStream(
            zlib,System.IO.Compression.CompressionMode.Compress,true))deflate.Write(xml,0,xml.Length);
        uint adler=Adler32(xml);
        for(int shift=24;shift>=0;shift-=8)zlib.WriteByte((byte)(adler>>shift));
        compressedXml=zlib.ToArray();
      }
      // The first 60 bytes of the source header are kept. Three little-endian fields are then
      // patched: the checksum of the compressed block at 48, the XML length at 52 and the
      // compressed length at 56.
      byte[] header=new byte[HeaderLength-2];Array.Copy(file,header,header.Length);
      Array.Copy(BitConverter.GetBytes(Adler32(compressedXml)),0,header,48,4);
      Array.Copy(BitConverter.GetBytes(xml.Length),0,header,52,4);
      Array.Copy(BitConverter.GetBytes(compressedXml.Length),0,header,56,4);
      using(FileStream output=new FileStream(destination,FileMode.CreateNew)){output.Write(header,0,header.Length);output.Write(compressedXml,0,compressedXml.Length);}
    }

    /// <summary>
    /// Adler-32 checksum. For bytes {1,2}: a=2,b=2, then a=4,b=6, giving (6&lt;&lt;16)|4 =
    /// 0x00060004.
    /// </summary>
    private static uint Adler32(byte[] bytes){
      const uint mod=65521u;uint a=1,b=0;
      foreach(byte value in bytes){a=(a+value)%mod;b=(b+a)%mod;}
      return(b<<16)|a;
    }

    /// <summary>
    /// Appends every page of each input, in list order, to a new document and returns the page
    /// count. The document is saved to a temporary file in the destination folder, and only after a
    /// reread confirms the count is it moved into place. Inputs with 3 and 2 pages must reread as
    /// 5.
    /// </summary>
    internal static int Merge(IList<string> paths, string destination) {
      if(paths.Count==0)throw new ArgumentException("No input PDFs.");
      destination=Path.GetFullPath(destination);
      // Checked up front so no work is done for an output that File.Move would refuse later.
      if(File.Exists(destination))throw new IOException("Output already exists; choose a new filename.");
      if(!Directory.Exists(Path.GetDirectoryName(destination)))throw new DirectoryNotFoundException("Output folder does not exist.");
      foreach(string input in paths){
        if(String.Equals(Path.GetFullPath(input),destination,StringComparison.OrdinalIgnoreCase))
          throw new ArgumentException("Output cannot replace an input PDF.");
        if(!File.Exists(input))throw new FileNotFoundException("Missing input PDF",input);
      }
      string temporary=Path.Combine(Path.GetDirectoryName(destination),
        ".brinero-merge-"+Guid.NewGuid().ToString("N")+".tmp");
      PdfDocument output=null;List<PdfDocument> inputs=new List<PdfDocument>();
      try{
        int pages=0;
        using(output=new PdfDocument()){
          output.Info.Creator="RalneVex";
          foreach(string path in paths){
            // Import mode is what allows pages to be added to another document. Each opened input
            // is tracked so the finally can dispose it even if a later check throws.
            PdfDocument input=PdfReader.Open(path,PdfDocumentOpenMode.Import);inputs.Add(input);
            if(input.SecuritySettings.IsEncrypted)
              throw new NotSupportedException("Encrypted PDF is not supported: "+Path.GetFileName(path));
            if(input.PageCount==0)throw new InvalidDataException("PDF contains no pages: "+Path.GetFileName(path));
            for(int page=0;page<input.PageCount;page++){output.AddPage(input.Pages[page]);pages++;}
          }
          using(FileStream temp=new FileStream(temporary,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None))
            output.Save(temp,false);
        }
        using(PdfDocument verification=PdfReader.Open(temporary,PdfDocumentOpenMode.Import))
          if(verification.PageCount!=pages)throw new InvalidDataException("Merged page count verification failed.");
        // The move happens only after verification. If anything fails first, the finally deletes
        // the temporary file, so no partial output is left under the destination name.
        File.Move(temporary,destination);return pages;
      }finally{
        foreach(PdfDocument input in inputs)input.Dispose();
        if(File.Exists(temporary))File.Delete(temporary);
      }
    }
    /// <summary>
    /// Writes the message as UTF-16 to a new file. A null path means no logging, and any write
    /// failure is swallowed so logging never changes the exit code.
    /// </summary>
    private static void WriteLog(string path,string message){
      if(path==null)return;
      try{
        using(FileStream stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read))
        using(StreamWriter writer=new StreamWriter(stream,System.Text.Encoding.Unicode))writer.Write(message);
      }catch{}
    }
  }
}

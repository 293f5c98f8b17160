/*
 * Shared helpers for the file-system tests: logging, path normalisation, and create, delete,
 * existence and content checks, several of which retry or wait briefly before failing. Most
 * helpers pass their paths through ResolveFileName first; CopyFile and AssertFileContentIs use
 * paths as given. Failures are reported through NodeNet's Assert.Fail. The public log field, while
 * set, receives a copy of every Log message.
 */
using NodeNet;
using System;
using System.IO;
using System.Threading;
using PriviTro;

namespace DokanNetMirror {
  public class TestBase {

    public Logger log;
    public void Log(string t) {
      if(log!=null)
        log.Log(t);
      App.Log("TEST: " + t);
      Console.WriteLine(t);
    }

    /// <summary>
    /// Both separators become the platform one, so on Windows c:\a/b becomes c:\a\b; null passes
    /// through unchanged.
    /// </summary>
    public string ResolveFileName(string fileName) {
      if(fileName==null)
        return null;
      fileName=fileName.Replace('/', Path.DirectorySeparatorChar);
      fileName=fileName.Replace('\\', Path.DirectorySeparatorChar);
      return fileName;
    }
    /// <summary>
    /// Makes up to three attempts, each followed by a 500 ms sleep if the folder still isn't there,
    /// so about 1.5 s passes before failing.
    /// </summary>
    public void CreateFolder(string folder) {
      Log("CreateFolder " + folder);
      folder = ResolveFileName(folder);

      int tic=0;
      while(tic<3) {
        tic++;
        Log("CreateFolder " + folder + " ("+tic.ToString()+")");
        Directory.CreateDirectory(folder);
        if(Directory.Exists(folder))
          return;
        Sleep(500);
      }
      Assert.Fail("CreateDirectory('" + folder + "') didn't create it");
    }
    /// <summary>
    /// An existing folder is kept and only its contents are removed, subfolders first, then files.
    /// </summary>
    public void CreateOrEmptyFolder(string folder) {
      Log("CreateOrEmptyFolder " + folder);
      folder = ResolveFileName(folder);
      if (!Directory.Exists(folder)) {
        CreateFolder(folder);
      } else {
        string[] files = Directory.GetFiles(folder);
        string[] folders = Directory.GetDirectories(folder);
        foreach (string f in folders) {
          DeleteFolder(f);
        }
        foreach (string f in files) {
          DeleteFile(f);
        }
      }
    }
    public void Sleep(int ms) {
      Thread.Sleep(ms);
    }
    /// <summary>
    /// Loops until the file is gone. Attributes are reset to Normal first so a read-only file can
    /// be deleted. Each IOException costs one try and a 500 ms pause, and the fourth one fails;
    /// other exception types propagate.
    /// </summary>
    public void DeleteFile(string file) {
      Log("DeleteFile "+file);
      int tries=0;
      while(true) {
        file=ResolveFileName(file);
        if(!File.Exists(file))
          return;
        File.SetAttributes(file, FileAttributes.Normal);
        try {
          File.Delete(file);
          Assert.AreEqual(false, File.Exists(file));
        } catch(IOException) {
          tries++;
          if(tries>3)
            Assert.Fail("Can't delete file " + file);
          Sleep(500);
        }
      }
    }
    public void CopyFile(string src, string dest) {
      File.Copy(src,dest);
    }
    /// <summary>
    /// Contents are removed depth-first so Directory.Delete, called without recursion, gets an
    /// empty folder. Afterwards existence is polled 20 times at 100 ms intervals, about 2 s, before
    /// failing.
    /// </summary>
    public void DeleteFolder(string folder) {
      Log("DeleteFolder " + folder);
      folder=ResolveFileName(folder);
      if(!Directory.Exists(folder))
        return;
      string[] files=Directory.GetFiles(folder);
      string[] folders=Directory.GetDirectories(folder);
      foreach(string f in folders) {
        DeleteFolder(f);
      }
      foreach(string f in files) {
        DeleteFile(f);
      }

      Log(">> Directory.Delete ["+folder+"]");
      Directory.Delete(folder);
      Log("<< Directory.Delete ["+folder+"]");
      for(int tries=0;tries<2000;tries+=100) {
        if(!Directory.Exists(folder))
          return;
        Sleep(100);
      }
      Assert.Fail("Deleted folder '"+folder+"' hasn't really been deleted");
    }
    public void AssertFileExists(string file) {
      file=ResolveFileName(file);
      if(File.Exists(file))
        return;
      Assert.Fail("File '"+file+"' does not exist");
    }
    /// <summary>
    /// Checks three times over about half a second, at 0, 100 and 500 ms, before failing.
    /// </summary>
    public void AssertFileDoesNotExist(string file) {
      file=ResolveFileName(file);
      if(!File.Exists(file))
        return;
      Sleep(100);
      if(!File.Exists(file))
        return;
      Sleep(400);
      if(!File.Exists(file))
        return;
      Assert.Fail("File '" + file + "' exists - it shouldn't");
    }
    public void AssertFolderExists(string folder) {
      folder=ResolveFileName(folder);
      if(Directory.Exists(folder))
        return;
      Assert.Fail("Folder '" + folder + "' does not exist");
    }
    public void AssertFolderDoesNotExist(string folder) {
      folder=ResolveFileName(folder);
      if(!Directory.Exists(folder))
        return;
      Assert.Fail("Folder '" + folder + "' exists - it shouldn't");
    }
    /// <summary>
    /// Both files are read fully into memory and compared byte by byte; a missing file or a
    /// different length gives false.
    /// </summary>
    public bool AreFilesSame(string file1, string file2) {
      file1=ResolveFileName(file1);
      if(!File.Exists(file1))
        return false;
      file2=ResolveFileName(file2);
      if(!File.Exists(file2))
        return false;
      byte[] ba1=File.ReadAllBytes(file1);
      byte[] ba2=File.ReadAllBytes(file2);
      if(ba1.Length!=ba2.Length)
        return false;
      for(int i=0;i<ba1.Length;i++) {
        if(ba1[i]!=ba2[i]) return false;
      }
      return true;
    }
    public void AssertFilesAreSame(string file1, string file2) {
      if(!AreFilesSame(file1,file2)) {
        Assert.Fail("Files are different but should be the same: "+file1+" and "+file2);
      }
    }
    public void AssertFilesAreDifferent(string file1, string file2) {
      if(AreFilesSame(file1,file2)) {
        Assert.Fail("Files are same but should be different: "+file1+" and "+file2);
      }
    }
    /// <summary>
    /// Reads the path as given, without ResolveFileName, and compares the whole text.
    /// </summary>
    public void AssertFileContentIs(string file, string content) {
      string s=File.ReadAllText(file);
      Assert.AreEqual(content, s, "Content of "+file+" is wrong");
    }
  }
}

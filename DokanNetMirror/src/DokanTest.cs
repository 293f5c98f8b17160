/*
 * Drives an end-to-end check of a mirrored drive, where changes made through the p: path are
 * expected to show up under the matching c: folder and the other way round. Run works through
 * these steps in order: folder creation and deletion, missing-file errors, writes, appends,
 * copies, attribute and time changes, and drive info. It then runs throughput tests and a matrix
 * of git clones, unmounts p:, and checks that no mirror operations are left running. The retrying
 * creates, deletes and asserts come from TestBase. StartTest and EndTest bracket each timed step
 * by clearing App.NetworkRequests and then reporting it. The two timer fields are shared across
 * all git runs, so their totals cover every delete and every clone.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using PriviTro;

namespace DokanNetMirror {
  public class DokanTest : TestBase {
    /// <summary>
    /// Path on the mounted p: drive whose contents the checks expect to match cfolder; set at the
    /// start of Run.
    /// </summary>
    string pfolder;
    /// <summary>
    /// The c: folder that pfolder is compared with; the helpers accept paths on either side.
    /// </summary>
    string cfolder;
    /// <summary>
    /// Accumulates only the time spent inside DeleteFolder across all git runs, through Resume and
    /// Pause around each call.
    /// </summary>
    NodeNet.ProcessTimer timerDelete;
    /// <summary>
    /// Accumulates clone time across all git runs; resumed before each git process starts and
    /// paused after it exits.
    /// </summary>
    NodeNet.ProcessTimer timerClone;

    public static void Test()
    {
      // Runs BackgroundTest through NodeNet.Node.OnBackgroundThread rather than on the calling
      // thread.
      NodeNet.Node.OnBackgroundThread(BackgroundTest);
    }

    public static void BackgroundTest() {
      DokanTest d = new DokanTest();
      try
      {
        // A failure is written through the test Log, which also reaches the speed logger if one is
        // set, and then rethrown. The completion line below is therefore logged only when Run
        // returns normally.
        d.Run();
      }
      catch (Exception x)
      {
        d.Log(x.ToString());
        throw x;
      }
      App.Log("DokanTest.Complete");
    }

    void Run() {
      // pfolder and cfolder are expected to be the same data seen through the mount and directly;
      // the asserts below rely on that pairing.
      pfolder=@"p:\client4\c\dokantest";
      cfolder=@"c:\dokantest";

      string pfile1=pfolder+@"\1.txt";
      string cfile1=cfolder+@"\1.txt";

      Log("Test started - reset");
      // The reset is done from the c: side, so both paths start absent.
      DeleteFolder(cfolder);

      Log("delete folder (expect DirectoryNotFoundException)");
      // With the folder gone on both sides, deleting it through p: must report
      // DirectoryNotFoundException; any other outcome fails.
      try {
        Directory.Delete(pfolder);
        NodeNet.Assert.Fail("Directory.Delete("+pfolder+") should have given DirectoryNotFoundException but didn't");
      } catch (DirectoryNotFoundException) {
      } catch (Exception x) {
        NodeNet.Assert.Fail("Directory.Delete("+pfolder+") should have given DirectoryNotFoundException but gave "+x.ToString());
      }

      Log("create folder");
      CreateFolder(pfolder);
      AssertFolderExists(pfolder);
      AssertFolderExists(cfolder);

      Log("delete folder");
      DeleteFolder(pfolder);
      AssertFolderDoesNotExist(pfolder);
      AssertFolderDoesNotExist(cfolder);

      Log("delete folder (expect IOException)");
      try {
        // DirectoryNotFoundException derives from IOException, so this catch accepts either
        // exception from the second delete.
        Directory.Delete(pfolder);
        NodeNet.Assert.Fail("Directory.Delete("+pfolder+") should have given IOException but didn't");
      } catch (IOException) {
      } catch (Exception x) {
        NodeNet.Assert.Fail("Directory.Delete("+pfolder+") should have given IOException but gave "+x.ToString());
      }

      Log("create folder");
      CreateFolder(pfolder);
      AssertFolderExists(pfolder);
      AssertFolderExists(cfolder);

      Log("open file that does not exist");
      try {
        File.ReadAllText(pfolder+@"\file that does not exist.txt");
        NodeNet.Assert.Fail("File.ReadAllText("+pfolder+@"\file that does not exist.txt"+") should have given FileNotFoundException but didn't");
      } catch (FileNotFoundException) {
        //this is the behaviour we want
      } catch (Exception x) {
        NodeNet.Assert.Fail("Directory.Delete("+pfolder+") should have given FileNotFoundException but gave "+x.ToString());
      }

      Log("create file");
      AssertFileDoesNotExist(cfile1);
      AssertFileDoesNotExist(pfile1);
      NodeNet.BinaryFile bf=new NodeNet.BinaryFile();
      bf.Create(pfile1, true, FileShare.Read);
      Log("  write xyz");
      bf.Write(Encoding.ASCII.GetBytes("xyz"));
      Log("  close");
      bf.Close();

      Log("  attrP = "+File.GetAttributes(pfile1).ToString());
      Log("  attrC = "+File.GetAttributes(cfile1).ToString());

      // WaitForCache is a plain one-second sleep between the c: check and the p: check.
      AssertFileExists(cfile1);
      WaitForCache();
      AssertFileExists(pfile1);
      AssertFileContentIs(cfile1, "xyz");
      // Passing false for a file that already exists must make Create return FileAlreadyExists,
      // and the content must stay "xyz".
      NodeNet.Assert.AreEqual(NodeNet.NodeError.FileAlreadyExists, bf.Create(pfile1, false, FileShare.Read));
      AssertFileContentIs(pfile1, "xyz");
      WaitForCache();

      Log("append to file");

      //test BinaryFile, open for append
      bf=new NodeNet.BinaryFile();
      Log("  open for append 1");
      // OpenForUpdate keeps the existing bytes. Setting Position to 3 puts "123" right after
      // "xyz", and reading 6 bytes from 0 checks the length seen through the open handle.
      bf.OpenForUpdate(pfile1, false, FileShare.Read);
      bf.Position=3;
      Log("  write 123");
      bf.Write(Encoding.ASCII.GetBytes("123"));
      Log("  read back 123");
      bf.Position=0;
      byte[] ba=bf.ReadBytes(6);
      NodeNet.Assert.AreEqual(6, ba.Length);
      Log("  close");
      bf.Close();
      Log("  attrP = "+File.GetAttributes(pfile1).ToString());
      Log("  attrC = "+File.GetAttributes(cfile1).ToString());
      Log("  check cfile1 content is 123");
      AssertFileContentIs(cfile1, "xyz123");
      Log("  check pfile1 content is 123");
      AssertFileContentIs(pfile1, "xyz123");
      bf=new NodeNet.BinaryFile();
      Log("  open for append 2");
      // OpenForAppend writes after the existing 6 bytes with no seek, so the expected content is
      // "xyz123abc", 9 bytes.
      bf.OpenForAppend(pfile1, false, FileShare.Read);
      Log("  write abc");
      bf.Write(Encoding.ASCII.GetBytes("abc"));
      Log("  close");
      bf.Close();
      Log("  attrP = "+File.GetAttributes(pfile1).ToString());
      Log("  attrC = "+File.GetAttributes(cfile1).ToString());
      Log("  check content is 123abc");
      AssertFileContentIs(cfile1, "xyz123abc");
      Log("  attrP = "+File.GetAttributes(pfile1).ToString());
      Log("  attrC = "+File.GetAttributes(cfile1).ToString());
      AssertFileContentIs(pfile1, "xyz123abc");
      Log("  attrP = "+File.GetAttributes(pfile1).ToString());
      Log("  attrC = "+File.GetAttributes(cfile1).ToString());

      Log("copy file");
      // The copy made through p: must appear as cfile1.tmp; the copy made on c: (.tmp2) only has
      // its attributes logged.
      CopyFile(pfile1,pfile1+".tmp");
      CopyFile(cfile1,cfile1+".tmp2");
      AssertFileExists(pfile1+".tmp");
      AssertFileExists(cfile1+".tmp");
      Log("  attrP = "+File.GetAttributes(pfile1).ToString());
      Log("  attrC = "+File.GetAttributes(cfile1).ToString());
      Log("  attrC.tmp = "+File.GetAttributes(cfile1+".tmp2").ToString());

      Log("delete file");
      // Deleting through p: must remove the c: file too; AssertFileDoesNotExist allows about half
      // a second for that.
      DeleteFile(pfile1+".tmp");
      AssertFileDoesNotExist(pfile1+".tmp");
      AssertFileDoesNotExist(cfile1+".tmp");

      Log("change file attributes");
      // Both views must report identical attributes, and the freshly written file is expected to
      // carry Archive.
      FileAttributes attrP=File.GetAttributes(pfile1);
      NodeNet.Assert.AreEqual(attrP, File.GetAttributes(cfile1));
      NodeNet.Assert.AreEqual(true, attrP.HasFlag(FileAttributes.Archive));
      NodeNet.Assert.AreEqual(false, attrP.HasFlag(FileAttributes.ReadOnly));
      Log("  attr is currently "+attrP.ToString());

      Log("  remove archive flag");
      // Windows reports Normal only when no other attribute is set. So the asserts expect Normal
      // alone here, and no Normal once Archive or ReadOnly is combined with it.
      File.SetAttributes(pfile1, FileAttributes.Normal);
      Log("  GetAttributes "+pfile1);
      attrP=File.GetAttributes(pfile1);
      Log("    = "+attrP.ToString());
      Log("  GetAttributes "+cfile1);
      FileAttributes attrC=File.GetAttributes(cfile1);
      Log("    = "+attrC.ToString());
      NodeNet.Assert.AreEqual(attrP, attrC);
      NodeNet.Assert.AreEqual(true, attrP.HasFlag(FileAttributes.Normal));
      NodeNet.Assert.AreEqual(false, attrP.HasFlag(FileAttributes.Archive));
      NodeNet.Assert.AreEqual(false, attrP.HasFlag(FileAttributes.ReadOnly));

      Log("  add archive flag");
      File.SetAttributes(pfile1, FileAttributes.Archive | FileAttributes.Normal);
      attrP=File.GetAttributes(pfile1);
      NodeNet.Assert.AreEqual(attrP, File.GetAttributes(cfile1));
      NodeNet.Assert.AreEqual(true, attrP.HasFlag(FileAttributes.Archive));
      NodeNet.Assert.AreEqual(false, attrP.HasFlag(FileAttributes.ReadOnly));

      Log("  add readonly flag");
      // SetAttributes replaces the whole mask, so ReadOnly here drops Archive. The next step
      // clears ReadOnly again, which matters because File.Delete throws on a read-only file.
      File.SetAttributes(pfile1, FileAttributes.ReadOnly | FileAttributes.Normal);
      attrP=File.GetAttributes(pfile1);
      Log("  GetAttributes "+pfile1+" = "+attrP.ToString());
      NodeNet.Assert.AreEqual(attrP, File.GetAttributes(cfile1));
      NodeNet.Assert.AreEqual(false, attrP.HasFlag(FileAttributes.Normal));
      NodeNet.Assert.AreEqual(false, attrP.HasFlag(FileAttributes.Archive));
      NodeNet.Assert.AreEqual(true, attrP.HasFlag(FileAttributes.ReadOnly));

      Log("  remove readonly flag");
      File.SetAttributes(pfile1, FileAttributes.Archive | FileAttributes.Normal);
      attrP=File.GetAttributes(pfile1);
      Log("  GetAttributes "+pfile1+" = "+attrP.ToString());
      NodeNet.Assert.AreEqual(attrP, File.GetAttributes(cfile1));
      NodeNet.Assert.AreEqual(false, attrP.HasFlag(FileAttributes.Normal));
      NodeNet.Assert.AreEqual(true, attrP.HasFlag(FileAttributes.Archive));
      NodeNet.Assert.AreEqual(false, attrP.HasFlag(FileAttributes.ReadOnly));

      Log("set file time");
      // The three times are a minute apart, so a mix-up between creation, access and write time
      // would fail the matching assert.
      DateTime dto1=new DateTime(2020,2,16,7,30,23,100);
      DateTime dto2=new DateTime(2020,2,16,7,31,23,100);
      DateTime dto3=new DateTime(2020,2,16,7,32,23,100);
      // The values are of Unspecified kind and are passed to the Utc setters unchanged. Comparing
      // through GetTimeStamp strings checks them only to that string's precision.
      NodeNet.Assert.AreEqual(DateTimeKind.Unspecified, dto1.Kind);
      NodeNet.Assert.AreEqual("2020021607302310", NodeNet.Node.GetTimeStamp(dto1));
      File.SetCreationTimeUtc(pfile1,dto1);
      NodeNet.Assert.AreEqual(NodeNet.Node.GetTimeStamp(dto1), NodeNet.Node.GetTimeStamp(File.GetCreationTimeUtc(pfile1)));
      File.SetLastAccessTimeUtc(pfile1,dto2);
      NodeNet.Assert.AreEqual(NodeNet.Node.GetTimeStamp(dto2), NodeNet.Node.GetTimeStamp(File.GetLastAccessTimeUtc(pfile1)));
      File.SetLastWriteTimeUtc(pfile1,dto3);
      NodeNet.Assert.AreEqual(NodeNet.Node.GetTimeStamp(dto3), NodeNet.Node.GetTimeStamp(File.GetLastWriteTimeUtc(pfile1)));

      Log("delete file-check exists");
      NodeNet.Assert.AreEqual(true, File.Exists(pfile1));
      Log("delete file-delete");
      File.Delete(pfile1);
      Log("delete file-check doesn't exists");
      NodeNet.Assert.AreEqual(false, File.Exists(pfile1));

      Log("check disk space");
      // DriveInfo uses the root of each path; both drives must be ready.
      DriveInfo pDriveInfo=new DriveInfo(pfolder);
      NodeNet.Assert.AreEqual(true, pDriveInfo.IsReady);
      DriveInfo cDriveInfo=new DriveInfo(cfolder);
      NodeNet.Assert.AreEqual(true, cDriveInfo.IsReady);
      NodeNet.Assert.AreEqual(0, pDriveInfo.TotalSize); //we don't know it

      Log("TODO: lock file");

      Log("TODO: check file sharing");

      // Creates its own folders under both roots and writes a timestamped speed log.
      TestSpeed();

      Log("TODO: test security access");

      Log("TODO: multi threaded");

      Log("TODO: test on linux");
      Log("TODO: fuse");

      Log("TODO: test overlapped IO");

      Log("Test git");
      TestGit();


      Log("Testing complete");

      // Each cached channel still marked InUse after all tests is logged with the Stack it
      // recorded.
      Log(App.Channels.Count+" channels were used");
      foreach(CachedChannel c in App.Channels) {
        if(c.InUse) {
          Log("Unreleased channel: "+c.Stack);
        }
      }

      Log("Unmounting...");
      // After p: is unmounted, any entries left in Mirror.handles are listed. After five seconds,
      // Mirror.GetRunningCount must be 0.
      bool r=DokanModule.Dokan.RemoveMountPoint("p:\\");
      Log("Unmounted "+r);
      foreach(string h in Mirror.handles) {
        Log("  > "+h);
      }
      Log("Sleeping for 5000, Mirror.GetRunningCount="+Mirror.GetRunningCount().ToString());
      Sleep(5000);
      Log("Slept, Mirror.GetRunningCount="+Mirror.GetRunningCount().ToString());
      NodeNet.Assert.AreEqual(0, Mirror.GetRunningCount());
    }

    void TestSpeed() {
      // These nested folders are created on c: but filled through pfolder in TestSmallFiles, so
      // the mirror must expose them under p:.
      CreateFolder(cfolder+"/1/2/3/4/5/6/7/8/9/10/a");
      CreateFolder(cfolder+"/1/2/3/4/5/6/7/8/9/10/b");
      CreateFolder(cfolder+"/1/2/3/4/5/6/7/8/9/10/c");

      // While log is set, every Log call is also recorded by this Logger. It is written to a
      // timestamped speed file at the end and then set to null, so later messages go only to
      // App.Log and the console.
      log=new Logger();

      // All four combinations of c: and p: as source and destination are timed with the same
      // steps.
      TestSpeed(cfolder+"\\src", cfolder+"\\dest");
      TestSpeed(cfolder+"\\src", pfolder+"\\dest");
      TestSpeed(pfolder+"\\src", cfolder+"\\dest");
      TestSpeed(pfolder+"\\src", pfolder+"\\dest");

      TestSmallFiles();
      log.WriteFile("speed "+NodeNet.Node.GetLocalTimeStamp()+".txt");
      log=null;
    }

    void TestSmallFiles() {
      // 3 folders × 100 files gives 300 small files, each created, given a short string and
      // closed.
      long tc=StartTest("Speed test - lots of little files");
      List<string> folders=new List<string>();

      folders.Add(pfolder+"/1/2/3/4/5/6/7/8/9/10/a");
      folders.Add(pfolder+"/1/2/3/4/5/6/7/8/9/10/b");
      folders.Add(pfolder+"/1/2/3/4/5/6/7/8/9/10/c");

      foreach(string srcfolder in folders) {
        for(int i=0;i<100;i++) {
          Log("Start file "+i.ToString());
          NodeNet.BinaryFile fs=new NodeNet.BinaryFile();
          // ResolveFileName turns the mixed / and \ separators into the platform separator.
          fs.Create(ResolveFileName(srcfolder+"/"+i.ToString()+".txt"), true, FileShare.Read);
          fs.WriteString("This is file "+i.ToString());
          fs.Close();
          Log("End file "+i.ToString());
        }
      }

      EndTest(tc);
    }
    /// <summary>
    /// Clearing App.NetworkRequests means EndTest reports only requests made since this call. The
    /// returned tick count is the start that EndTest subtracts.
    /// </summary>
    long StartTest(string t) {
      Log("");
      Log(t);
      App.NetworkRequests.Clear();
      return NodeNet.Node.TickCount;
    }
    /// <summary>
    /// The optional t is appended to the elapsed-time header. Stats are sorted by ticks, and the
    /// report is appended to testtiming.txt in the current directory and also logged.
    /// </summary>
    void EndTest(long tc,string t=null) {
      Sleep(100); //it can take a little while for the stastics to arrive
      StringBuilder sb=new StringBuilder();
      sb.Append(".. "+NodeNet.Node.TicksToTime(NodeNet.Node.TickCount-tc)+" "+t+"\r\n");
      int totalRequests=0;
      long totalTicks=0;
      App.NetworkRequests.SortByTicks();
      foreach(Stat s in App.NetworkRequests) {
        // One row per stat: name padded to 30, count padded to 10, total ms, and average ticks per
        // request. For example, 4 requests totalling 2,000 ticks show avg=500.
        sb.Append("  "+s.Name.PadRight(30)+s.Count.ToString("#,##0").PadLeft(10)+" ("+NodeNet.Node.TicksToMs(s.Ticks).ToString("#,##0")+"ms) avg="+(s.Ticks/s.Count).ToString("#,##0")+"\r\n");
        totalRequests+=s.Count;
        totalTicks+=s.Ticks;
      }
      sb.Append("Total="+totalRequests.ToString("#,##0")+" ("+NodeNet.Node.TicksToMs(totalTicks).ToString("#,##0")+"ms "+NodeNet.Node.TicksToTime(totalTicks)+")\r\n");
      string res=sb.ToString();
      File.AppendAllText("testtiming.txt", NodeNet.Node.GetLocalLogTimeStamp() + ":\r\n" + res+"\r\n");
      Log(res);
    }

    /// <summary>
    /// Times four steps for one source/destination pair. It writes a big random file to src,
    /// mirrored into a compare file, then writes the same amount to dest. It then copies src to
    /// dest and overwrites blocks at fixed offsets in both the copy and the compare file.
    /// </summary>
    void TestSpeed(string src, string dest) {
      CreateOrEmptyFolder(src);
      CreateOrEmptyFolder(dest);
      long tc=NodeNet.Node.TickCount;
      Log("================= Speed test from "+src+" to "+dest);


      //write a big file to src
      long tct=StartTest("Speed test - write big file to "+src);
      NodeNet.BinaryFile fs=new NodeNet.BinaryFile();
      // compare.txt always lives under cfolder and receives the same random bytes as src/big.txt,
      // giving a reference copy reached without the mount.
      string fileCompare=ResolveFileName(cfolder+"\\compare.txt");
      fs.Create(fileCompare, true, FileShare.Read);
      NodeNet.BinaryFile bigfile=new NodeNet.BinaryFile();
      bigfile.Create(ResolveFileName(src+"/big.txt"), true, FileShare.Read);
      // 10 writes of 1,150,976 bytes make an 11,509,760-byte file; each pass refills the buffer
      // with new random data.
      byte[] ba=new byte[1150976];
      for(int i=0;i<10;i++) {
        NodeNet.Node.Random.NextBytes(ba);
        bigfile.Write(ba);
        fs.Write(ba);
      }
      bigfile.Close();
      fs.Close();
      EndTest(tct);

      //check file size
      NodeNet.Assert.AreEqual(10*ba.Length,new FileInfo(ResolveFileName(src+"/big.txt")).Length);

      tct=StartTest("Speed test - write big file to "+dest);
      bigfile=new NodeNet.BinaryFile();
      bigfile.Create(ResolveFileName(dest+"/big2.txt"), true, FileShare.Read);
      // The last random block is written 10 times, so big2.txt matches big.txt in length but not
      // in content; only its length is checked.
      for(int i=0;i<10;i++)
        bigfile.Write(ba);
      bigfile.Close();
      EndTest(tct);
      NodeNet.Assert.AreEqual(10*ba.Length,new FileInfo(ResolveFileName(dest+"/big2.txt")).Length);

      //copy file from src to dest and compare performance
      tct=StartTest("Speed test - copy big file from "+src+" to "+dest+". File is "+((10 * ba.Length).ToString())+"b");
      File.Copy(
        ResolveFileName(src+"/big.txt"),
        ResolveFileName(dest+"/big.txt"),
        true);
      EndTest(tct);

      // The c: paths are compared even when src or dest is on p:. This relies on the mirror
      // mapping pfolder\src and pfolder\dest onto those folders.
      AssertFilesAreSame(ResolveFileName(cfolder+"\\src/big.txt"), ResolveFileName(cfolder+"\\dest/big.txt"));

      tct=StartTest("Speed test - random access");
      bigfile = new NodeNet.BinaryFile();
      fs = new NodeNet.BinaryFile();
      NodeNet.Assert.AreEqual(NodeNet.NodeError.None, bigfile.OpenForUpdate(ResolveFileName(dest + "/big.txt"), false, FileShare.Read));
      NodeNet.Assert.AreEqual(NodeNet.NodeError.None, fs.OpenForUpdate(fileCompare, false, FileShare.Read));
      // A new 51,200-byte buffer is all zeros. It overwrites blocks at each 1,048,576-byte
      // boundary, from 0 to 9,437,184, with the last ending at 9,488,384. That is inside the
      // 11,509,760-byte file, so the length stays the same and the copy must still equal the
      // compare file.
      ba=new byte[51200];
      for(int i=0;i<10;i++) {
        bigfile.SeekFromStart(1048576 * i);
        bigfile.Write(ba);
        fs.SeekFromStart(1048576 * i);
        fs.Write(ba);
      }
      bigfile.Close();
      fs.Close();
      AssertFilesAreSame(fileCompare, ResolveFileName(cfolder+"\\dest/big.txt"));
      EndTest(tct);
      // Elapsed time for the whole pair, including folder setup.
      Log(NodeNet.Node.TicksToTime(NodeNet.Node.TickCount-tc));
    }

    void WaitForCache() {
      Sleep(1000);
    }

    /// <summary>
    /// Runs a 5×5 matrix of clone sources and destinations numbered 0 to 24. repos and local are
    /// empty strings, which TestGit skips after logging. Only 9 pairs actually clone: nodedev,
    /// cloud or cacheOnRun as source, and localrepo, cloud or cacheOnRun as destination.
    /// </summary>
    void TestGit() {
      NodeNet.ProcessTimer pt=new NodeNet.ProcessTimer();
      pt.Start();

      timerDelete=new NodeNet.ProcessTimer();
      timerClone=new NodeNet.ProcessTimer();

      string nodedev="c:\\dev";
      string localrepo="c:\\junk";
      string cloud="p:\\cloud\\gittest";
      string repos="";
      string cacheOnRun="p:\\client4b\\c\\client4b\\repos";

      // Emptied before any clone runs.
      CreateOrEmptyFolder(@"c:\client4b");

      string local="";

      string s;
      s=nodedev;

      TestGit(s,localrepo,0);
      TestGit(s,cloud,1);
      TestGit(s,repos,2);
      TestGit(s,cacheOnRun,3);
      TestGit(s,local,4);

      s=cloud;
      TestGit(s,localrepo,5);
      TestGit(s,cloud,6);
      TestGit(s,repos,7);
      TestGit(s,cacheOnRun,8);
      TestGit(s,local,9);

      s=repos;
      TestGit(s,localrepo,10);
      TestGit(s,cloud,11);
      TestGit(s,repos,12);
      TestGit(s,cacheOnRun,13);
      TestGit(s,local,14);

      s=cacheOnRun;
      TestGit(s,localrepo,15);
      TestGit(s,cloud,16);
      TestGit(s,repos,17);
      TestGit(s,cacheOnRun,18);
      TestGit(s,local,19);

      s=local;
      TestGit(s,localrepo,20);
      TestGit(s,cloud,21);
      TestGit(s,repos,22);
      TestGit(s,cacheOnRun,23);
      TestGit(s,local,24);

      App.LogProgress("git tests completed");
      // The delete and clone totals are the accumulated Resume/Pause spans; the last line is the
      // whole matrix.
      App.LogProgress("Deletes ran for "+NodeNet.Node.NiceTime(timerDelete.DurationMs));
      App.LogProgress("Clones ran for "+NodeNet.Node.NiceTime(timerClone.DurationMs));
      App.LogProgress("TestGit ran for "+NodeNet.Node.NiceTime(pt.DurationMs));
    }
    /// <summary>
    /// Lists depth-first. Each subfolder appears as a [path] line followed by its contents,
    /// indented two more spaces. Files appear as plain full paths. Every line ends in \r\n, and a
    /// missing folder gives an empty string.
    /// </summary>
    string ListFolder(string folder, string indent="") {
      App.Log("ListFolder ["+folder+"]");
      folder=ResolveFileName(folder);
      if(!Directory.Exists(folder))
        return "";
      string[] files=Directory.GetFiles(folder);
      string[] folders=Directory.GetDirectories(folder);
      string s="";
      foreach(string f in folders) {
        s+=indent+"["+f+"]\r\n";
        s+=ListFolder(f, indent+"  ");
      }
      foreach(string f in files) {
        s+=indent+f+"\r\n";
      }
      return s;
    }

    /// <summary>
    /// Returns at once when either path is empty. When src equals dest, the clone goes into
    /// dest_copy, since otherwise the target dest\testrepo would be the source repository itself.
    /// Each run deletes any earlier testrepo under dest, clones src\testrepo there, and waits for
    /// git to exit.
    /// </summary>
    void TestGit(string src, string dest, int pos) {
      App.Log(">> TestGit number "+pos.ToString());
      if(src=="")
        return;
      if(dest=="")
        return;

      string git="";
      string arguments="";
      try {
        App.Log(">>> TestGit src="+src+", dest="+dest);
        if(src==dest) dest+="_copy";


        long tcs=NodeNet.Node.TickCount;
        CreateFolder(dest);
        long tc=StartTest("Delete "+dest+"\\testrepo #"+pos.ToString());

        App.Log(">>> TestGit DeleteFolder "+dest+"\\testrepo");
        string ss1=ListFolder(dest,"");
        // Nested entries are indented and files carry no brackets, so this only matches when
        // refs\remotes in the cacheOnRun repo is listed as a file rather than a folder.
        if(ss1.Contains(" p:\\client4b\\c\\client4b\\repos\\testrepo\\.git\\refs\\remotes\r")) {
          NodeNet.Assert.Fail("remotes is a file");
        }
        App.Log("After ListFolder");
        try {
          timerDelete.Resume();
          DeleteFolder(dest+"\\testrepo");
          timerDelete.Pause();
        } catch(Exception x) {
          App.Log("DeleteFolder "+dest+"\\testrepo failed");
          App.Log(x.ToString());
          App.Log("src="+src);
          App.Log("dest="+dest);
          string q=ListFolder(dest,"");
          App.Log("Before:\r\n"+ss1);
          App.Log("After:\r\n"+q);
          throw;
        }

        App.LogProgress("Delete "+dest+"\\testrepo took "+NodeNet.Node.TicksToTime(NodeNet.Node.TickCount-tcs));
        EndTest(tc,"Delete "+dest+"\\testrepo #"+pos.ToString());
        tc=StartTest("git clone "+src+"\\testrepo to "+dest);

        git="C:\\Program Files\\Git\\cmd\\git.exe";
        ProcessStartInfo si = new ProcessStartInfo();
        arguments="clone "+src+"\\testrepo";

        App.Log(">>> TestGit git "+arguments);
        App.LogProgress("Begin git clone #"+pos.ToString()+" from "+src+" to "+dest);

        si.FileName=git;
        si.Arguments=arguments;
        // git is run through cmd.exe /c with its path quoted because it contains spaces; these two
        // assignments replace the direct ones above.
        si.FileName=@"c:\windows\system32\cmd.exe";
        si.Arguments="/c \""+git+"\" "+arguments;
        // With dest as the working directory, the clone creates dest\testrepo.
        si.WorkingDirectory=dest;
        si.UseShellExecute=false;
        // Both streams are redirected and read asynchronously by OutputHandler and ErrorHandler,
        // which log each line.
        si.RedirectStandardOutput=true;
        si.RedirectStandardError=true;
        si.CreateNoWindow=true;
        tcs=NodeNet.Node.TickCount;
        timerClone.Resume();
        // make.py marks a completed checkout: it must be absent before the clone and present after
        // it.
        NodeNet.Assert.AreEqual(false,File.Exists(dest+"\\testrepo\\make.py"), dest+"\\testrepo\\make.py exists but shouldn't");
        Process p2=Process.Start(si);
        if(p2!=null) {
          p2.OutputDataReceived+=new DataReceivedEventHandler(OutputHandler);
          p2.ErrorDataReceived+=new DataReceivedEventHandler(ErrorHandler);
          p2.BeginOutputReadLine();
          p2.BeginErrorReadLine();
          // Polls every 100 ms until git exits, with no timeout.
          while(true) {
            System.Threading.Thread.Sleep(100);
            if(p2.HasExited) {
              App.Log("Clone complete");
              NodeNet.Assert.AreEqual(true, File.Exists(dest+"\\testrepo\\make.py"), dest+"\\testrepo\\make.py doesn't exist but should");
              EndTest(tc,"git clone "+src+"\\testrepo to "+dest+" completed #"+pos.ToString());

              GitCommit(src, dest);
              App.LogProgress("Git clone #"+pos.ToString()+" from "+src+" to "+dest+" took "+NodeNet.Node.TicksToTime(NodeNet.Node.TickCount-tcs));
              timerClone.Pause();
              return;
            }
          }
        }
      } catch(Exception x) {
        App.Log("Error starting git: "+x.ToString());
        App.Log(git+" "+arguments);
        App.Log("src="+src+"\\testrepo");
        App.Log("dest="+dest+"\\testrepo");
        NodeNet.Assert.Fail();
      }
    }

    /// <summary>
    /// Raised for each stdout line on a thread other than the one polling; null Data marks the end
    /// of the stream.
    /// </summary>
    private void OutputHandler(object sendingProcess,DataReceivedEventArgs outLine) {
      if(outLine.Data!=null) {
        App.Log("[OUTPUT] "+outLine.Data);
      } else {
        App.Log("OUTPUT stream is closed");
      }
    }
    /// <summary>
    /// git also writes progress to stderr, so only lines containing "error: copy-fd" fail the test;
    /// the rest are just logged.
    /// </summary>
    private void ErrorHandler(object sendingProcess,DataReceivedEventArgs outLine) {
      if(outLine.Data!=null) {
        App.Log("[ERROR] "+outLine.Data);
        if(outLine.Data.Contains("error: copy-fd")) NodeNet.Assert.Fail();
      } else {
        App.Log("ERROR stream is closed");
      }
    }

    void GitCommit(string src, string dest) {
    }
    void GitPush(string src, string dest) {
    }
  }
}

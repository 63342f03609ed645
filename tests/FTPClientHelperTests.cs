using PelbeTor;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Runs against the vsftpd that tests/ftp-server.sh starts; each test works in a remote folder of its own.
public class FTPClientHelperTests : IDisposable
{
	const string Server = "127.0.0.1:2121";
	readonly string Local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
	/// <summary>
	/// The "t" prefix followed by 32 hex digits gives each test its own remote folder.
	/// </summary>
	readonly string Remote = "t" + Guid.NewGuid().ToString("N");
	readonly FTPClientHelper Ftp;

	public FTPClientHelperTests()
	{
		Directory.CreateDirectory(Local);
		Ftp = new FTPClientHelper(Server, "ftptest", "ftptest", pLocal_CurrentDirectory: Local);
	}

	public void Dispose()
	{
		Directory.Delete(Local, true);
	}

	string MakeFile(string name, int size)
	{
		byte[] data = new byte[size];
		// Seeding with the size means two files of the same size hold the same bytes.
		new Random(size).NextBytes(data);
		string path = Path.Combine(Local, name);
		File.WriteAllBytes(path, data);
		return path;
	}

	[Fact]
	public void Settings_ActiveModeAndWrongPassword()
	{
		FTPClientHelper ftp = new FTPClientHelper(Server, "ftptest", "ftptest", pPassiveMode: false, pFTP_CurrentDirectory: "");
		// An empty remote current directory is expected to become the root "/".
		Assert.Equal("/", ftp.FTP_CurrentDirectory);
		string file = MakeFile("a.bin", 1000);
		Assert.True(ftp.FTPSend(file, Remote));
		ftp.SetParams(Server, "ftptest", "wrong", pFTP_CurrentDirectory: Remote);
		// SetParams is expected to add a trailing slash to the folder.
		Assert.Equal(Remote + "/", ftp.FTP_CurrentDirectory);
		// A single attempt is enough here, because a wrong password fails every retry the same
		// way; 530 is the FTP reply for a refused login.
		ftp.AutoRetry = 1;
		Assert.False(ftp.FTPSend(file));
		Assert.Contains("530", ftp.cnFTP.LastErrorMessage);
		// Given a notify callback, a failed send is expected to throw, and the message carries
		// both the progress reached, 0 of 1000 bytes, and the server's reply.
		Exception ex = Assert.Throws<Exception>(() => ftp.FTPSend(file, pNotifySub: (v, m) => { }));
		Assert.Contains("(0/1000)", ex.Message);
		Assert.Contains("530", ex.Message);
		Assert.False(ftp.FTPGet("a.bin", Local));
		Assert.Contains("530", ftp.LastErrorMessage);
	}

	[Fact]
	public void FTPSend_SendsIntoFolder()
	{
		string file = MakeFile("s.bin", 5000);
		Assert.True(Ftp.FTPSend(file, Remote));
		Assert.True(Ftp.FTPSend(file, Remote, pFichierDestination: "other.bin"));
		Assert.True(Ftp.FTPGet(Remote + "/other.bin", Local, "back.bin"));
		Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Local, "back.bin")));
	}

	[Fact]
	public void FTPSend_WithRename_ReplacesFile()
	{
		string small = MakeFile("r.bin", 10), large = MakeFile("l.bin", 20);
		Assert.True(Ftp.FTPSend(small, Remote));
		Assert.True(Ftp.FTPSend(large, Remote, pFichierDestination: "r.bin", pUseRename: true));
		Assert.Equal(20, Ftp.FTPGetFileSize(Remote + "/r.bin"));
		Assert.True(Ftp.FTPSend(small, Remote, pUseRename: true, pNotifySub: (v, m) => { }));
		Assert.Equal(10, Ftp.FTPGetFileSize(Remote + "/r.bin"));
		// The upload is expected to go to the temporary name first and leave nothing under it.
		Assert.False(Ftp.FTPFileExist(Remote + "/r.bin.sndtmp"));
	}

	[Fact]
	public void FTPSend_WithProgress_EndsAtSize()
	{
		string file = MakeFile("p.bin", 30000);
		ProgressBar bar = new ProgressBar { Maximum = 10, Value = 5 };
		int last = 0, max = 0;
		Assert.True(Ftp.FTPSend(file, Remote, bar, pNotifySub: (v, m) => { last = v; max = m; }));
		// The bar started at Maximum 10, so reaching 30000 shows its Maximum was raised to the
		// file size.
		Assert.Equal(30000, bar.Value);
		Assert.Equal(30000, last);
		Assert.Equal(30000, max);
		bar.Maximum = 100000;
		Assert.True(Ftp.FTPSend(file, Remote, bar, false));
		// With the fourth argument false, 60000 means the earlier 30000 was kept and the new 30000
		// added on top.
		Assert.Equal(60000, bar.Value);
		// A 3 GB file counts in steps of two bytes; a folder of its name makes the server refuse it at once.
		string huge = Path.Combine(Local, "huge.bin");
		using (FileStream stream = File.Create(huge)) stream.SetLength(3L << 30);
		Ftp.FTPMkDir(Remote + "/huge.bin");
		Exception ex = Assert.Throws<Exception>(() => Ftp.FTPSend(huge, Remote, bar, pNotifySub: (v, m) => max = m));
		Assert.Contains("(0/3221225472)", ex.Message);
		// 3221225472 bytes exceeds int.MaxValue, so the bar counts pairs of bytes: 3221225472 / 2
		// = 1610612736.
		Assert.Equal(1610612736, bar.Maximum);
		Assert.Equal(1610612736, max);
	}

	[Fact]
	public void FTPMkDir_MakesFolderOnce()
	{
		Ftp.AutoRetry = 2;
		Assert.True(Ftp.FTPMkDir(Remote));
		// A second create on the same folder is expected to throw WebException, and the retries
		// must leave AutoRetry unchanged.
		Assert.Throws<WebException>(() => Ftp.FTPMkDir(Remote));
		Assert.Equal(2, Ftp.AutoRetry);
	}

	[Fact]
	public void FTPGet_FetchesIntoLocalFolder()
	{
		string file = MakeFile("g.bin", 4000);
		Ftp.FTPSend(file, Remote);
		Ftp.FTP_CurrentDirectory = Remote;
		// An empty local folder falls back to the helper's local current directory, which is
		// Local.
		Assert.True(Ftp.FTPGet("g.bin", "", "g2.bin"));
		Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Local, "g2.bin")));
		Ftp.AutoOverwrite = false;
		// With AutoOverwrite off, the existing g2.bin makes the fetch fail.
		Assert.False(Ftp.FTPGet("g.bin", "", "g2.bin"));
		Ftp.AutoDeleteOnGet = true;
		Assert.True(Ftp.FTPGet("g.bin", Local, "g3.bin", DontDelete: true));
		Assert.True(Ftp.FTPFileExist("g.bin"));
		// Without DontDelete, AutoDeleteOnGet removes the remote file after the fetch, so the next
		// fetch gets 550, the reply for a missing file.
		Assert.True(Ftp.FTPGet("g.bin", Local, "g4.bin"));
		Assert.False(Ftp.FTPFileExist("g.bin"));
		Assert.False(Ftp.FTPGet("g.bin", Local, "g5.bin"));
		Assert.Contains("550", Ftp.LastErrorMessage);
	}

	[Fact]
	public void FTPGet_WithProgressAndRename()
	{
		string file = MakeFile("h.bin", 30000);
		Ftp.FTPSend(file, Remote);
		ProgressBar bar = new ProgressBar { Maximum = 10 };
		Assert.True(Ftp.FTPGet(Remote + "/h.bin", Local, "h2.bin", bar, pUseRename: true));
		Assert.Equal(30000, bar.Value);
		Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Local, "h2.bin")));
		Assert.True(Ftp.FTPFileExist(Remote + "/h.bin"));
		Assert.False(Ftp.FTPFileExist(Remote + "/h.bin.dwntmp"));
	}

	[Fact]
	public void KillCurrentDownloadThread_CancelsFetch()
	{
		// A 3 GB file, written at its last byte alone: the bar counts it in steps of two bytes.
		Ftp.FTPMkDir(Remote);
		FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + Server + "/" + Remote + "/big.bin");
		request.Method = WebRequestMethods.Ftp.UploadFile;
		request.Credentials = new NetworkCredential("ftptest", "ftptest");
		// Starting the upload at offset 3 GB minus one writes a single zero byte at the end, which
		// makes the remote file 3 GB long.
		request.ContentOffset = (3L << 30) - 1;
		using (Stream stream = request.GetRequestStream()) stream.WriteByte(0);
		request.GetResponse().Close();
		bool sawDownloading = false;
		Thread killer = new Thread(() =>
		{
			// Waits up to 5000 ms for the download to start, then gives it 300 ms to run before
			// cancelling it.
			sawDownloading = SpinWait.SpinUntil(() => Ftp.Downloading, 5000);
			Thread.Sleep(300);
			Ftp.KillCurrentDownloadThread();
		});
		killer.Start();
		ProgressBar bar = new ProgressBar();
		Assert.False(Ftp.FTPGet(Remote + "/big.bin", Local, "", bar));
		Assert.True(sawDownloading);
		Assert.Equal(1610612736, bar.Maximum);
		// After the cancel, the fetch is expected to return false and Downloading to be cleared.
		Assert.False(Ftp.Downloading);
	}

	[Fact]
	public void FTPGetFileSize_ZeroOrThrowsWhenMissing()
	{
		Ftp.FTPSend(MakeFile("z.bin", 1234), Remote);
		Assert.Equal(1234, Ftp.FTPGetFileSize(Remote + "/z.bin"));
		Assert.Equal(0, Ftp.FTPGetFileSize(Remote + "/none.bin"));
		// With the flag false, a missing file throws instead of giving 0.
		Assert.Throws<WebException>(() => Ftp.FTPGetFileSize(Remote + "/none.bin", false));
	}

	[Fact]
	public void FTPGetFileDateTime_IsModificationTime()
	{
		DateTime before = DateTime.UtcNow.AddSeconds(-2);
		Ftp.FTPSend(MakeFile("d.bin", 10), Remote);
		// The two seconds on either side allow for a small clock difference between the test and
		// the server's timestamp.
		Assert.InRange(Ftp.FTPGetFileDateTime(Remote + "/d.bin").ToUniversalTime(), before, DateTime.UtcNow.AddSeconds(2));
	}

	[Fact]
	public void FTPFileExist_TellsWhetherFileIsThere()
	{
		Ftp.FTPSend(MakeFile("e.bin", 10), Remote);
		Assert.True(Ftp.FTPFileExist(Remote + "/e.bin"));
		Assert.False(Ftp.FTPFileExist(Remote + "/f.bin"));
	}

	[Fact]
	public void FTPDelete_InCurrentOrGivenFolder()
	{
		string file = MakeFile("x.bin", 10);
		Ftp.FTPSend(file, Remote);
		Assert.True(Ftp.FTPDelete("x.bin", Remote));
		// Giving a folder to FTPDelete is expected to leave FTP_CurrentDirectory as it was.
		Assert.Equal("/", Ftp.FTP_CurrentDirectory);
		Assert.False(Ftp.FTPDelete("x.bin", Remote));
		Ftp.FTPSend(file, Remote);
		Ftp.SetCurrentDirectory(Remote);
		Assert.True(Ftp.FTPDelete("x.bin"));
		Assert.False(Ftp.FTPFileExist("x.bin"));
	}

	[Fact]
	public void FTPListDirectory_ListsNames()
	{
		Ftp.FTPSend(MakeFile("n.bin", 10), Remote);
		Assert.Equal(new[] { "n.bin" }, Ftp.FTPListDirectory(Remote));
		Assert.Equal("/", Ftp.FTP_CurrentDirectory);
		Ftp.SetCurrentDirectory(Remote);
		Assert.Equal(new[] { "n.bin" }, Ftp.FTPListDirectory(pUseDedicatedThread: false));
		// A missing folder is expected to give an empty list, with the server's 550 reply kept in
		// LastErrorMessage.
		Assert.Empty(Ftp.FTPListDirectory(Remote + "/none"));
		Assert.Contains("550", Ftp.LastErrorMessage);
	}
}

using PelbeTor;
using System;
using System.IO;

// Sends a file into the remote folder "example", lists that folder, fetches the file back and
// deletes it, printing what each call returns. Arguments: server user password file
class Program
{
	static void Main(string[] args)
	{
		FTPClientHelper ftp = new FTPClientHelper(args[0], args[1], args[2]);
		string remote = "example/" + Path.GetFileName(args[3]);
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "example")).FullName;
		Console.WriteLine("FTPSend: " + ftp.FTPSend(args[3], "example", pNotifySub: (pVal, pMax) => Console.WriteLine("  " + pVal + "/" + pMax)));
		Console.WriteLine("FTPListDirectory: " + string.Join(", ", ftp.FTPListDirectory("example")));
		Console.WriteLine("FTPGetFileSize: " + ftp.FTPGetFileSize(remote));
		Console.WriteLine("FTPGetFileDateTime: " + ftp.FTPGetFileDateTime(remote));
		Console.WriteLine("FTPGet: " + ftp.FTPGet(remote, folder) + " into " + folder);
		Console.WriteLine("FTPDelete: " + ftp.FTPDelete(remote));
		Console.WriteLine("LastErrorMessage: " + ftp.LastErrorMessage);
	}
}

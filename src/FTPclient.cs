// Utilities.FTP.FTPclient: the FTP client under FTPClientHelper, written here on System.Net.FtpWebRequest
// with the members FTPClientHelper calls. A path that starts with "/" counts from the login folder,
// any other from CurrentDirectory. Each request is tried up to Retry times.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
namespace Utilities.FTP
{
	public class FTPclient
	{
		public string Hostname = "";
		public string Username = "";
		public string Password = "";
		public bool UsePassiveMode = true;
		public bool UseSSL = false;
		public string CurrentDirectory = "/";
		/// <summary>
		/// Counts attempts, not retries: 3 means up to three requests, and 0 or 1 both mean a
		/// single request.
		/// </summary>
		public int Retry = 3;
		public string LastErrorMessage = "";
		public long BytesWritten;
		public long BytesRead;
		/// <summary>
		/// These four fields are the inputs of the parameterless _Thread methods, which suit
		/// ThreadStart, so they must be set before the thread starts.
		/// </summary>
		public string Upload_FileSource;
		public string Upload_FileDestination;
		public string Download_FileSource;
		public string Download_FileDestination;
		public List<string> ListDirectory_Result = new List<string>();
		/// <summary>
		/// Sends a fresh request for each attempt. send runs before GetResponse, so it can set
		/// options such as RenameTo or write the upload body. The caller must close the returned
		/// response.
		/// </summary>
		private FtpWebResponse Request(string path, string method, Action<FtpWebRequest> send = null)
		{
			if (!path.StartsWith("/"))
			{
				path = CurrentDirectory.TrimEnd('/') + "/" + path;
			}
			for (int i = 1; ; i++)
			{
				try
				{
					FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + Hostname + "/" + path.TrimStart('/'));
					request.Method = method;
					request.Credentials = new NetworkCredential(Username, Password);
					request.UsePassive = UsePassiveMode;
					request.EnableSsl = UseSSL;
					request.KeepAlive = false;
					send?.Invoke(request);
					FtpWebResponse response = (FtpWebResponse)request.GetResponse();
					// Clears any message left by a failed earlier attempt.
					LastErrorMessage = "";
					return response;
				}
				catch (Exception ex)
				{
					LastErrorMessage = ex.Message;
					if (i >= Retry)
					{
						// The exception reaches the caller with its message already stored in
						// LastErrorMessage.
						throw;
					}
				}
			}
		}
		private bool Try(Action action)
		{
			try
			{
				action();
				return true;
			}
			catch (Exception ex)
			{
				LastErrorMessage = ex.Message;
				return false;
			}
		}
		private static void Copy(Stream source, Stream target, ref long count)
		{
			byte[] buffer = new byte[8192];
			int n;
			while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
			{
				target.Write(buffer, 0, n);
				// The count goes up after each chunk of up to 8192 bytes, so another thread can
				// read the progress during the copy.
				count += n;
			}
		}
		public bool Upload(string localFilename, string targetFilename)
		{
			return Try(() => Request(targetFilename, WebRequestMethods.Ftp.UploadFile, request =>
			{
				// The count is reset inside the callback so that each attempt counts from zero.
				BytesWritten = 0;
				using (FileStream source = File.OpenRead(localFilename))
				using (Stream target = request.GetRequestStream())
				{
					Copy(source, target, ref BytesWritten);
				}
			}).Close());
		}
		public void Upload_Thread()
		{
			Upload(Upload_FileSource, Upload_FileDestination);
		}
		public bool Download(string sourceFilename, string localFilename, bool PermitOverwrite)
		{
			BytesRead = 0;
			if (!PermitOverwrite && File.Exists(localFilename))
			{
				LastErrorMessage = "Le fichier local existe déjà : " + localFilename;
				return false;
			}
			return Try(() =>
			{
				// The local file is created only after the server answers, so a failed request
				// leaves no empty file behind. An existing file is replaced.
				using (FtpWebResponse response = Request(sourceFilename, WebRequestMethods.Ftp.DownloadFile))
				using (Stream source = response.GetResponseStream())
				using (FileStream target = File.Create(localFilename))
				{
					Copy(source, target, ref BytesRead);
				}
			});
		}
		public void Download_Thread()
		{
			Download(Download_FileSource, Download_FileDestination, true);
		}
		public void ListDirectory_Thread()
		{
			List<string> result = new List<string>();
			// Failures are not returned and show only in LastErrorMessage; the result then holds
			// any lines read before the error.
			Try(() =>
			{
				using (FtpWebResponse response = Request("", WebRequestMethods.Ftp.ListDirectory))
				using (StreamReader reader = new StreamReader(response.GetResponseStream()))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						result.Add(line);
					}
				}
			});
			ListDirectory_Result = result;
		}
		public bool FtpCreateDirectory(string dirpath)
		{
			// A failure throws instead of returning false.
			Request(dirpath, WebRequestMethods.Ftp.MakeDirectory).Close();
			return true;
		}
		public bool FtpDelete(string filename)
		{
			return Try(() => Request(filename, WebRequestMethods.Ftp.DeleteFile).Close());
		}
		public bool FtpFileExists(string filename)
		{
			// A missing file makes GetFileSize throw, and Try turns that, or any other error, into
			// false.
			return Try(() => GetFileSize(filename, false));
		}
		public bool FtpRename(string sourceFilename, string newName, bool Overwrite)
		{
			// Fails when the target exists, unless Overwrite is set and the delete succeeds.
			if (FtpFileExists(newName) && !(Overwrite && FtpDelete(newName)))
			{
				LastErrorMessage = "Le fichier existe déjà : " + newName;
				return false;
			}
			// The new name is given without its folder: every caller renames within one folder.
			return Try(() => Request(sourceFilename, WebRequestMethods.Ftp.Rename, request => request.RenameTo = newName.Substring(newName.LastIndexOf('/') + 1)).Close());
		}
		/// <summary>
		/// With ZeroIfNotExist set, any WebException, a missing file among them, gives 0 once all
		/// attempts have failed; other exceptions still propagate.
		/// </summary>
		public long GetFileSize(string filename, bool ZeroIfNotExist)
		{
			try
			{
				using (FtpWebResponse response = Request(filename, WebRequestMethods.Ftp.GetFileSize))
				{
					return response.ContentLength;
				}
			}
			catch (WebException) when (ZeroIfNotExist)
			{
				return 0;
			}
		}
		public DateTime GetFileDateTime(string filename)
		{
			using (FtpWebResponse response = Request(filename, WebRequestMethods.Ftp.GetDateTimestamp))
			{
				return response.LastModified;
			}
		}
	}
}

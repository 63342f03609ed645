/*
 * Wraps one shared Utilities.FTP.FTPclient with upload, download, listing, delete and directory
 * calls for a Windows Forms program, and keeps connection settings, a local folder and the
 * auto-delete and overwrite flags. Transfers that report progress run the client's parameterless
 * worker method on a second thread. Inputs go in through cnFTP properties before the thread
 * starts. The UI thread then polls BytesWritten or BytesRead, updates a ProgressBar or callback
 * and pumps messages with Application.DoEvents. Afterwards, byte counts and cnFTP.LastErrorMessage
 * decide the result, which is mostly returned as false with LastErrorMessage set.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using IXVINOR_ClassLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
namespace PelbeTor
{
	public class FTPClientHelper
	{
		/// <summary>
		/// Every method here works through this one instance, so its directory, transfer fields and
		/// counters carry over from call to call.
		/// </summary>
		public Utilities.FTP.FTPclient cnFTP;
		/// <summary>
		/// Copied from cnFTP after a failure; FTPGet clears it only after a synchronous download
		/// succeeds, so it can still hold an older message after a success.
		/// </summary>
		public string LastErrorMessage;
		private string _Local_CurrentDirectory;
		private bool _AutoDeleteOnGet;
		private bool _AutoOverwrite;
		public string Local_CurrentDirectory
		{
			get
			{
				return _Local_CurrentDirectory;
			}
			set
			{
				_Local_CurrentDirectory = value;
			}
		}
		public string FTP_CurrentDirectory
		{
			get
			{
				return cnFTP.CurrentDirectory;
			}
			set
			{
				// Adds a trailing slash if missing, so "/in" is stored as "/in/".
				cnFTP.CurrentDirectory = value;
				if (!cnFTP.CurrentDirectory.EndsWith("/"))
				{
					cnFTP.CurrentDirectory += "/";
				}
			}
		}
		public bool AutoDeleteOnGet
		{
			get
			{
				return _AutoDeleteOnGet;
			}
			set
			{
				_AutoDeleteOnGet = value;
			}
		}
		public bool AutoOverwrite
		{
			get
			{
				return _AutoOverwrite;
			}
			set
			{
				_AutoOverwrite = value;
			}
		}
		public int AutoRetry
		{
			get
			{
				return cnFTP.Retry;
			}
			set
			{
				cnFTP.Retry = value;
			}
		}
		public FTPClientHelper(string pServer = "", string pUserName = "", string pPassword = "", bool pPassiveMode = true, bool pUseSSL = false, string pLocal_CurrentDirectory = "", string pFTP_CurrentDirectory = "/", bool pAutoDeleteOnGet = false)
		{
			cnFTP = new Utilities.FTP.FTPclient();
			_AutoDeleteOnGet = false;
			_AutoOverwrite = true;
			// An empty remote directory is replaced by "/" before SetParams, so the client always
			// starts with a directory set.
			SetParams(pServer, pUserName, pPassword, pPassiveMode, pUseSSL, pLocal_CurrentDirectory, Operators.CompareString(pFTP_CurrentDirectory, "", TextCompare: false) == 0 ? "/" : pFTP_CurrentDirectory, pAutoDeleteOnGet);
		}
		public void SetParams(string pServer, string pUserName, string pPassword, bool pPassiveMode = true, bool pUseSSL = false, string pLocal_CurrentDirectory = "", string pFTP_CurrentDirectory = "/", bool pAutoDeleteOnGet = false)
		{
			cnFTP.Hostname = pServer;
			cnFTP.Username = pUserName;
			cnFTP.Password = pPassword;
			cnFTP.UsePassiveMode = pPassiveMode;
			cnFTP.UseSSL = pUseSSL;
			// Goes through the property setters, so the remote directory gets its trailing slash
			// here too.
			Local_CurrentDirectory = pLocal_CurrentDirectory;
			FTP_CurrentDirectory = pFTP_CurrentDirectory;
			AutoDeleteOnGet = pAutoDeleteOnGet;
		}
		public bool FTPSend(string pFichier, string pRepDestination = "", ProgressBar PB = null, bool InitPB = true, string pFichierDestination = "", bool pUseRename = false, dlgFTPNotify pNotifySub = null)
		{
			string destinationName = pFichierDestination;
			if (Operators.CompareString(destinationName, "", TextCompare: false) == 0)
			{
				destinationName = pFichier;
			}
			// Keeps only the last path part, in both separator styles: "C:\out\a.txt" gives
			// "a.txt".
			if (destinationName.LastIndexOf("/") > 0)
			{
				destinationName = destinationName.Substring(checked(destinationName.LastIndexOf("/") + 1));
			}
			if (destinationName.LastIndexOf("\\") > 0)
			{
				destinationName = destinationName.Substring(checked(destinationName.LastIndexOf("\\") + 1));
			}
			try
			{
				// Any error while creating the destination directory is discarded, so the upload
				// is tried either way.
				if (Operators.CompareString(pRepDestination, "", TextCompare: false) != 0)
				{
					cnFTP.FtpCreateDirectory(pRepDestination);
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			int startValue = 0;
			// The threaded, polled path is used only when progress is wanted; otherwise the
			// synchronous Upload calls at the end run.
			if (PB != null || pNotifySub != null)
			{
				long length = new FileInfo(pFichier).Length;
				// The bar and pNotifySub count in steps of bytesPerStep bytes, 1 below about 2 GB, so
				// that the file size fits their int values.
				long bytesPerStep = length / int.MaxValue + 1;
				if (PB != null)
				{
					// For a 3,221,225,472-byte file, bytesPerStep is 2, so Maximum becomes Minimum
					// + 1,610,612,736.
					if (InitPB && length > 0)
					{
						PB.Value = PB.Minimum;
						PB.Maximum = checked((int)(PB.Value + length / bytesPerStep));
					}
					startValue = PB.Value;
				}
				// Upload_Thread takes no arguments, so source and destination must be placed on
				// cnFTP before the thread starts.
				cnFTP.Upload_FileSource = pFichier;
				cnFTP.Upload_FileDestination = pRepDestination;
				if (pUseRename)
				{
					// With pUseRename the data lands under a ".sndtmp" name and gets its real name
					// only after the byte count checks out.
					cnFTP.Upload_FileDestination += "/" + destinationName + ".sndtmp";
				}
				else
				{
					cnFTP.Upload_FileDestination += "/" + destinationName;
				}
				System.Threading.Thread thread = new System.Threading.Thread(cnFTP.Upload_Thread);
				thread.Start();
				while (thread.IsAlive)
				{
					if (PB != null)
					{
						// Progress is the starting value plus steps written, clamped to Maximum.
						// When InitPB is false, steps are added onto whatever value the bar
						// already held, so several files can share one bar.
						PB.Value = Conversions.ToInteger(Objets.Min(startValue + cnFTP.BytesWritten / bytesPerStep, PB.Maximum));
					}
					if (pNotifySub != null)
					{
						pNotifySub(Conversions.ToInteger(cnFTP.BytesWritten / bytesPerStep), checked((int)(length / bytesPerStep)));
					}
					Application.DoEvents();
					System.Threading.Thread.Sleep(100);
				}
				// One last update after the thread ends, since the final bytes can arrive after
				// the last 100 ms poll.
				if (PB != null)
				{
					PB.Value = Conversions.ToInteger(Objets.Min(startValue + cnFTP.BytesWritten / bytesPerStep, PB.Maximum));
				}
				if (pNotifySub != null)
				{
					pNotifySub(Conversions.ToInteger(cnFTP.BytesWritten / bytesPerStep), checked((int)(length / bytesPerStep)));
				}
				// This exception is not caught here and reaches the caller, because the only try
				// block covers directory creation.
				if (cnFTP.BytesWritten != length)
				{
					throw new Exception("Le nombre d'octets envoyés est différent de la taille du fichier (" + cnFTP.BytesWritten + "/" + length + ")  LastError=" + cnFTP.LastErrorMessage);
				}
				if (pUseRename)
				{
					// An existing file with the final name is deleted before the rename.
					if (cnFTP.FtpFileExists(pRepDestination + "/" + destinationName))
					{
						cnFTP.FtpDelete(pRepDestination + "/" + destinationName);
					}
					if (!cnFTP.FtpRename(cnFTP.Upload_FileDestination, pRepDestination + "/" + destinationName, Overwrite: true))
					{
						LastErrorMessage = cnFTP.LastErrorMessage;
						return false;
					}
				}
				// Success depends on the client having no error message, even when the rename
				// succeeded.
				if (Operators.CompareString(cnFTP.LastErrorMessage, "", TextCompare: false) == 0)
				{
					return true;
				}
				LastErrorMessage = cnFTP.LastErrorMessage;
				return false;
			}
			if (pUseRename)
			{
				// The synchronous path mirrors the threaded one: upload to ".sndtmp", delete any
				// existing target, then rename, with no progress reporting.
				bool result = cnFTP.Upload(pFichier, pRepDestination + "/" + destinationName + ".sndtmp");
				if (result)
				{
					if (cnFTP.FtpFileExists(pRepDestination + "/" + destinationName))
					{
						cnFTP.FtpDelete(pRepDestination + "/" + destinationName);
					}
					result = cnFTP.FtpRename(pRepDestination + "/" + destinationName + ".sndtmp", pRepDestination + "/" + destinationName, Overwrite: false);
				}
				return result;
			}
			return cnFTP.Upload(pFichier, pRepDestination + "/" + destinationName);
		}
		public bool FTPMkDir(string pRep)
		{
			// Forces a single attempt; finally puts the caller's Retry back even if creation
			// throws.
			int retry = cnFTP.Retry;
			cnFTP.Retry = 1;
			try
			{
				return cnFTP.FtpCreateDirectory(pRep);
			}
			finally
			{
				cnFTP.Retry = retry;
			}
		}
		/// <summary>
		/// Set only by FTPGet's progress path and kept after the download ends, so Kill can still
		/// reach the last thread.
		/// </summary>
		private System.Threading.Thread _CurrentDownloadThread = null;
		private bool _Downloading = false;
		public void KillCurrentDownloadThread(object pStateInfo = null)
		{
			if (_CurrentDownloadThread != null)
			{
				if (pStateInfo == null)
				{
					// With pStateInfo given, it is passed on as the ExceptionState of the
					// ThreadAbortException.
					_CurrentDownloadThread.Abort();
					return;
				}
				_CurrentDownloadThread.Abort(pStateInfo);
			}
		}
		public bool Downloading
		{
			// True only while FTPGet's progress loop is waiting on the download thread.
			get
			{
				return _Downloading;
			}
		}
		public bool FTPGet(string pFileName, string pRepDestination = "", string pFichierDestination = "", ProgressBar PB = null, bool InitPB = true, bool DontDelete = false, bool pUseRename = false)
		{
			try
			{
				int startValue = 0;
				string remoteFileName = pFileName;
				string localFileName = pFichierDestination;
				// The local name defaults to the remote one, the folder to Local_CurrentDirectory
				// plus a backslash: "in/a.txt" with "C:\tmp" gives "C:\tmp\a.txt".
				if (Operators.CompareString(localFileName, "", TextCompare: false) == 0)
				{
					localFileName = pFileName;
				}
				string localFolder = pRepDestination;
				if (Operators.CompareString(localFolder, "", TextCompare: false) == 0)
				{
					localFolder = Local_CurrentDirectory;
				}
				if (!localFolder.EndsWith("\\") && !localFolder.EndsWith("/"))
				{
					localFolder += "\\";
				}
				if (localFileName.LastIndexOf("/") > 0)
				{
					localFileName = localFileName.Substring(checked(localFileName.LastIndexOf("/") + 1));
				}
				if (localFileName.LastIndexOf("\\") > 0)
				{
					localFileName = localFileName.Substring(checked(localFileName.LastIndexOf("\\") + 1));
				}
				if (pUseRename)
				{
					// The remote file is renamed to ".dwntmp" first, and size and download then
					// use that name.
					remoteFileName = pFileName + ".dwntmp";
					cnFTP.FtpRename(pFileName, remoteFileName, Overwrite: false);
				}
				// The size read here is the one the received byte count must match.
				long fileSize = cnFTP.GetFileSize(remoteFileName, false);
				// As in FTPSend, the bar counts in steps of bytesPerStep bytes so that the size fits.
				long bytesPerStep = fileSize / int.MaxValue + 1;
				if (PB != null)
				{
					if (InitPB && fileSize > 0)
					{
						PB.Value = PB.Minimum;
						PB.Maximum = checked((int)(PB.Value + fileSize / bytesPerStep));
					}
					startValue = PB.Value;
					// Download_Thread is parameterless, so source and destination go through
					// cnFTP; AutoOverwrite is not passed on this path.
					cnFTP.Download_FileSource = remoteFileName;
					cnFTP.Download_FileDestination = localFolder + localFileName;
					_CurrentDownloadThread = new System.Threading.Thread(cnFTP.Download_Thread);
					_CurrentDownloadThread.Start();
					_Downloading = true;
					while (_CurrentDownloadThread.IsAlive)
					{
						PB.Value = Conversions.ToInteger(Objets.Min(startValue + cnFTP.BytesRead / bytesPerStep, PB.Maximum));
						Application.DoEvents();
						System.Threading.Thread.Sleep(50);
					}
					_Downloading = false;
					PB.Value = Conversions.ToInteger(Objets.Min(startValue + cnFTP.BytesRead / bytesPerStep, PB.Maximum));
					if (cnFTP.BytesRead != fileSize)
					{
						// Caught below and turned into a false return with this message.
						throw new Exception("Le nombre d'octets reçus est différent de la taille du fichier (" + cnFTP.BytesRead + "/" + fileSize + ")  LastError=" + cnFTP.LastErrorMessage);
					}
					if (Operators.CompareString(cnFTP.LastErrorMessage, "", TextCompare: false) == 0)
					{
						// Deleting takes precedence, so with auto-delete the ".dwntmp" file is
						// removed and never renamed back.
						if (_AutoDeleteOnGet && !DontDelete)
						{
							cnFTP.FtpDelete(remoteFileName);
						}
						else if (pUseRename)
						{
							cnFTP.FtpRename(remoteFileName, pFileName, Overwrite: false);
						}
						return true;
					}
					LastErrorMessage = cnFTP.LastErrorMessage;
					return false;
				}
				// Without a ProgressBar the download runs synchronously and passes AutoOverwrite.
				if (cnFTP.Download(remoteFileName, localFolder + localFileName, AutoOverwrite))
				{
					LastErrorMessage = "";
					if (_AutoDeleteOnGet && !DontDelete)
					{
						cnFTP.FtpDelete(remoteFileName);
					}
					else if (pUseRename)
					{
						cnFTP.FtpRename(remoteFileName, pFileName, Overwrite: false);
					}
					return true;
				}
				LastErrorMessage = cnFTP.LastErrorMessage;
				return false;
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				// Any exception, including the byte-count mismatch, is reported as false with its
				// message.
				LastErrorMessage = ex.Message;
				ProjectData.ClearProjectError();
				return false;
			}
		}
		public void SetCurrentDirectory(string pRepertoire)
		{
			// Unlike FTP_CurrentDirectory, no trailing slash is added here.
			cnFTP.CurrentDirectory = pRepertoire;
		}
		public long FTPGetFileSize(string FileName, bool ZeroIfNotExist = true)
		{
			long fileSize;
			try
			{
				fileSize = cnFTP.GetFileSize(FileName, false);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				// A message with "(550)" gives 0 when ZeroIfNotExist is set, so a missing file and
				// an empty file look the same; other errors are rethrown.
				if (ZeroIfNotExist && ex.Message.Contains("(550)"))
				{
					fileSize = 0L;
					ProjectData.ClearProjectError();
				}
				else
				{
					throw;
				}
			}
			return fileSize;
		}
		public DateTime FTPGetFileDateTime(string FileName)
		{
			return cnFTP.GetFileDateTime(FileName);
		}
		public bool FTPFileExist(string FileName)
		{
			return cnFTP.FtpFileExists(FileName);
		}
		public bool FTPDelete(string pFichier, string pRepertoire = "")
		{
			if (Operators.CompareString(pRepertoire, "", TextCompare: false) == 0)
			{
				return cnFTP.FtpDelete(pFichier);
			}
			// The directory is switched only for this delete and then set back.
			string currentDirectory = cnFTP.CurrentDirectory;
			cnFTP.CurrentDirectory = pRepertoire;
			bool result = cnFTP.FtpDelete(pFichier);
			cnFTP.CurrentDirectory = currentDirectory;
			return result;
		}
		public List<string> FTPListDirectory(string pRepertoire = "", bool pUseDedicatedThread = true)
		{
			string currentDirectory = cnFTP.CurrentDirectory;
			if (Operators.CompareString(pRepertoire, "", TextCompare: false) != 0)
			{
				cnFTP.CurrentDirectory = pRepertoire;
			}
			if (pUseDedicatedThread)
			{
				// ListDirectory_Thread reads cnFTP.CurrentDirectory and leaves its output in
				// ListDirectory_Result, read after the directory is restored.
				System.Threading.Thread thread = new System.Threading.Thread(cnFTP.ListDirectory_Thread);
				thread.Start();
				while (thread.IsAlive)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(50);
				}
			}
			else
			{
				// Runs on the calling thread, so the form gets no message pumping until the
				// listing ends.
				cnFTP.ListDirectory_Thread();
			}
			cnFTP.CurrentDirectory = currentDirectory;
			LastErrorMessage = cnFTP.LastErrorMessage;
			return cnFTP.ListDirectory_Result;
		}
		/// <summary>
		/// Receives done and total in bytesPerStep units, the same scale as the ProgressBar.
		/// </summary>
		public delegate void dlgFTPNotify(int pVal, int pMax);
	}
}

/*
 * Updates the running application in place when the caller's UpdateCode matches the one in
 * updatingObj. AutoUpdate copies the application directory into a timestamped Bak_ folder and
 * downloads the new version into Temp by walking HTML directory listings with GetAllFileFromURL.
 * It then renames each existing file about to be replaced to .bak, copies Temp over the directory,
 * starts executablePath and exits the process. The list of downloaded paths drives both the
 * renames and, if any step throws, the restoring of the .bak files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Model;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Data.Common;
using ADODB;

namespace Common.Utilities
{
	public class UpdateUtils
	{
		/// <summary>
		/// AutoUpdate
		/// TargetDest: Bin folder
		/// </summary>
		public static void AutoUpdate(String projectName, String UpdateCode, UpdatingObj updatingObj, String executablePath)
		{
			// A mismatched code returns without touching anything.
			if (UpdateCode != updatingObj.UpdateCode) { return; }

			string sourcePath = updatingObj.RootUpdateURL + projectName + "/Update_" + updatingObj.Version;

			DirectoryInfo currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			string bakPath = currentDir.FullName + "Bak_" + string.Format("{0:ddMMyyyHHmmss}", DateTime.Now) + "_" + updatingObj.Version + "\\";
			DirectoryInfo dirBak = new DirectoryInfo(bakPath);
			List<String> listFileRename = new List<String>();
			try
			{
				if (!Directory.Exists(bakPath))
				{
					Directory.CreateDirectory(bakPath);
				}

				// Backup phien ban cu

				CopyFilesRecursively(currentDir, dirBak);

				//Download phiên bản mới
				String tempPath = currentDir.FullName + "Temp\\";

				DirectoryInfo tempDir = new DirectoryInfo(tempPath);
				listFileRename = GetAllFileFromURL(sourcePath, tempPath);

				foreach (String fileName in listFileRename)
				{
					// Removing Temp\ maps each downloaded path to the file it replaces. That file
					// is renamed first because FileInfo.CopyTo without overwrite throws when the
					// target exists.
					String oldFile = fileName.Replace("Temp\\", "");
					RenameFile(oldFile);
				}

				CopyFilesRecursively(tempDir, currentDir);

				Directory.Delete(tempPath, true);
				Process.Start(executablePath);

				// current application will be closed
				Environment.Exit(0);
			}
			catch (Exception ex)
			{
				// On failure, every .bak belonging to a downloaded file is moved back over its
				// original with overwrite. Temp and the backup folder are left in place.
				WriteLog.WriteErrorLog("Exception AutoUpdate: " + dirBak.Name + " " + ex.Message);

				// Tra lai cac file da doi ten .bak
				foreach (String fileName in listFileRename)
				{
					String oldFile = fileName.Replace("Temp\\", "");
					if (File.Exists(oldFile + ".bak"))
					{
						File.Move(oldFile + ".bak", oldFile, true);
					}
				}
			}
		}

		public static List<String> GetAllFileFromURL(String sourcePath, String targetDir)
		{
			List<String> listFileName = new List<string>();

			try
			{
				if (!Directory.Exists(targetDir))
				{
					Directory.CreateDirectory(targetDir);
				}
			}
			catch (Exception ex)
			{
				WriteLog.WriteErrorLog("Exception CreateDirectory: " + targetDir + " " + ex.Message);
				return listFileName;
			}

			// Trường hợp chuyên biệt ở FolderName [ ]
			using (WebClient client = new WebClient())
			{
				string listing = "";
				try
				{
					listing = client.DownloadString(sourcePath);
					// Each link name is the text between the last '>' and the next </A>, for
					// example ...>Model.dll</A> gives Model.dll. Names containing [ are skipped,
					// names with a dot are downloaded as files, and names without a dot are
					// treated as folders and walked recursively.
					while (listing.Length > 0 && listing.IndexOf("</A>") > 0)
					{
						try
						{
							var index = listing.IndexOf("</A>");
							string result = listing.Substring(0, index);
							string nameData = result.Substring(result.LastIndexOf('>') + 1, result.Length - result.LastIndexOf('>') - 1);

							if (!nameData.Contains("[") && nameData.Contains("."))
							{
								//neu co download file tu server
								try
								{
									client.DownloadFile(sourcePath + "/" + nameData, targetDir + nameData);
									listFileName.Add(targetDir + nameData);
								}
								catch (Exception ex)
								{
									// A failed file download is logged and left out of the
									// returned list, so later steps only touch files that actually
									// arrived.
									WriteLog.WriteErrorLog("DownloadFile: " + ex.Message);
								}
							}

							if (!nameData.Contains("[") && !nameData.Contains("."))
							{
								listFileName.AddRange(GetAllFileFromURL(sourcePath + "/" + nameData, targetDir + nameData + "\\"));
							}
							listing = listing.Substring(index + 4, (listing.Length - index - 4));
						}
						catch (Exception ex)
						{
							WriteLog.WriteErrorLog("GetAllFileFromURL: " + ex.Message + ex.StackTrace);
						}
					}
				}
				catch (WebException ex)
				{
					// handle error
					WriteLog.WriteErrorLog("Exception DownloadString : " + sourcePath + " " + ex.Message);
					return listFileName;
				}

				return listFileName;
			}
		}

		public static void RenameFile(String fileName)
		{
			try
			{
				// The old .bak is removed first because File.Move throws when the destination
				// already exists. Errors are logged, not thrown, so the caller continues.
				if (File.Exists(fileName + ".bak"))
				{
					File.Delete(fileName + ".bak");
				}

				if (File.Exists(fileName))
				{
					File.Move(fileName, fileName + ".bak");
				}
			}
			catch (Exception ex)
			{
				WriteLog.WriteErrorLog("Exception ReplaceFile Move : " + fileName + " - " + ex.Message);
			}
		}

		public static void DeleteAllFileBak(String URLFolder)
		{
			DirectoryInfo dir = new DirectoryInfo(URLFolder);
			foreach (var file in dir.GetFiles("*.bak"))
				try
				{
					File.Delete(file.FullName);
				}
				catch (Exception ex)
				{
					WriteLog.WriteErrorLog("DeleteAllFileBak: " + ex.Message);
				}
		}

		/// <summary>
		/// Copies without overwrite, so an existing target file throws IOException. A source
		/// subfolder named like the target folder is skipped.
		/// </summary>
		public static void CopyFilesRecursively(DirectoryInfo sourceDir, DirectoryInfo targetDir)
		{
            foreach (DirectoryInfo dir in sourceDir.GetDirectories())
                if (dir.Name != targetDir.Name)
                    CopyFilesRecursively(dir, targetDir.CreateSubdirectory(dir.Name));


            foreach (FileInfo file in sourceDir.GetFiles())
				file.CopyTo(Path.Combine(targetDir.FullName, file.Name));
        }
    }
}

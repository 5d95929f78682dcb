/*
 * Resolves an account ID to a display name from the "Member" section of the shared INI file. On a
 * miss, it waits for exclusive access to the file, records the supplied default name and announces
 * the new user by mail.
 */
using System;
using System.IO;
using System.Net.Mail;
	
namespace Global
{
	class UserName
	{
		private static readonly string strPublicUserNameIni =  @"\\fileserver.example\data\TPData\Server\CloudBuild\ServerCommon\GroupSetting\MailUserName.ini" ;
		public static string PublicUserNameIni
		{
			get
			{
				return strPublicUserNameIni;
			}
		}

		public static string vsGetUserName(string strAccount, string strDefaultName)
		{
			strAccount = strAccount.ToUpper();
			string strUserName = strDefaultName;
			string Val = null;


			// "Null" is the sentinel for a missing key, so a stored value of "Null" also counts as
			// missing.
			Val = Tool.IniReadValue("Member", strAccount, "Null", 1024, strPublicUserNameIni);

			if (Val != "Null")
			{
				//存在
				strUserName = Val;

			}
			else
			{
				if (strAccount != "")
				{					
					// Allows up to five failed probes with 200 ms sleeps; a probe after the count
					// reaches zero never unlocks the write, so registration is skipped.
					int iLoopCount = 5;
					while (!vbIsFileReady(strPublicUserNameIni) && iLoopCount > 0)
					{
						iLoopCount--;
						System.Threading.Thread.Sleep(200);
					}
					if (iLoopCount > 0)
					{
						Tool.IniWriteValue("Member", strAccount, strDefaultName, strPublicUserNameIni);
						Mail.vfSendMail(
							null,
							"MailUserAdded",
							string.Format("<p>新增User资讯如下</p>" +
							"<p>工号: {0}</p>" +
							"<p>使用者名称: {1}</p>",
							strAccount,
							strDefaultName),
							"MailUserAdded@company.example");
					}
				
				}
			}

			// On a miss this is strDefaultName, whether or not registration succeeded.
			return strUserName;
		}

		/// <summary>
		/// 该文件是否可以读写
		/// </summary>
		/// <param name="strFileName"></param>
		/// <returns></returns>
		private static bool vbIsFileReady(String strFileName)
		{
			FileInfo fileInfo = new FileInfo(strFileName);
			FileStream fileStream = null;

			try
			{
				// FileShare.None makes the open fail while any other handle is open; finally
				// closes it again at once.
				fileStream = fileInfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);

				return true;
			}
			catch
			{
				// File is not accessible
				return false;
			}
			finally
			{
				if (fileStream != null) fileStream.Close();
			}
		}

	}
}

/*
 * Builds a recipient list from the "AddMemberMailUser" section of the shared INI file plus any
 * caller-supplied addresses, then sends an HTML message through SMTP. The host and port come from
 * TCPServer.m_fmServer. When no recipients are found, two default addresses are used instead, and
 * every failure is swallowed.
 */
using System;
using System.Net.Mail;

namespace Global
{
	class Mail
	{
		public static void vfSendMail(System.Collections.Generic.List<string> lsMailUser, string strTitle, string strBody, string strMailAddress)
		{
			string strRecvMailAddress0 = "";

			// 重server\CloudBuild\ServerCommon\GroupSetting\MailUserName.ini文件中读收件人列表
			var listMem = Tool.GetINISection("AddMemberMailUser", UserName.PublicUserNameIni) ;
			for(int i = 0; i< listMem.Count; i++)
			{
				// Each entry gets a trailing ", ", so entries a and b give "a, b, ".
				strRecvMailAddress0 = strRecvMailAddress0 + listMem[i] + ", ";
			}

			if (lsMailUser != null)
			{
				for (int i = 0; i < lsMailUser.Count; i++)
				{
					strRecvMailAddress0 = strRecvMailAddress0 + lsMailUser[i] + ", ";
					}
			}

			if (strRecvMailAddress0 != "") {
				// Drops the final two characters, the last ", ", so "a, b, " becomes "a, b".
				strRecvMailAddress0 = strRecvMailAddress0.Substring(0, strRecvMailAddress0.Length - 2);
			} else {
				// 无收件人则添加默认收件人
				strRecvMailAddress0 =  "user_one@company.example, user_two@company.example";
			}

			MailMessage message   = new MailMessage();
			// Address and send errors are caught here; the message is disposed on both paths and
			// nothing reaches the caller.
			try
			{
				message.From          = new MailAddress(strMailAddress == "" ? "MailUserAdded@company.example":strMailAddress);
				// To.Add parses a comma-separated string, so the whole joined list adds every
				// recipient in one call.
				message.To.Add(strRecvMailAddress0);
				message.Subject       = strTitle;
				message.Body          = strBody;
				message.IsBodyHtml    = true;

				// Disposing the client ends its SMTP session with QUIT.
				using (SmtpClient s   = new SmtpClient())
				{
					s.UseDefaultCredentials = false;
					// Host and port are read from shared server settings at send time, so changes
					// there affect the next message.
					s.Host = TCPServer.m_fmServer.strSMTPHost;

					s.Port = TCPServer.m_fmServer.inSMTPPort;

					s.Send(message);
				}

				message.Attachments.Dispose();
				message.Dispose();
			}
			catch (Exception)
			{
				message.Attachments.Dispose();
				message.Dispose();
			}
		}
	}
}

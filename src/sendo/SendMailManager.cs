/*
 * Sends one HTML mail over SMTP with SSL, taking server, port, sender and login from a Hashtable
 * of settings. Recipients, copies, blind copies and attachments come as arrays, and null entries
 * and the literal "<>" are skipped. A failed send is logged and returned as an error message; an
 * empty string means success. Errors raised while building the message are not caught.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Collections;
using log4net;

namespace sendo
{
    /// <summary>
    /// メール送信クラス
    /// </summary>
    public class SendMailManager
    {
        private ILog log;

        /// <summary>
        /// SendMailコンストラクタ
        /// </summary>
        public SendMailManager() 
        {
            log = LogManager.GetLogger(this.GetType());
        }

        /// <summary>
        /// SMTPサーバー経由でメール送信する
        /// </summary>
        /// <param name="aryMailTo">宛先</param>
        /// <param name="strMailTitle">件名</param>
        /// <param name="strMailBody">本文</param>
        /// <param name="aryCC">CC</param>
        /// <param name="aryBCC">BCC</param>
        /// <param name="arrAttach">添付ファイルのパス</param>
        /// <param name="param">設定値</param>
        /// <returns>メール送信した際のエラーメッセージ。</returns>
        public string SendMail(String[] aryMailTo, String strMailTitle, String strMailBody,
                               String[] aryCC, String[] aryBCC, String[] arrAttach, System.Collections.Hashtable param)
        {
            SmtpClient smtp = new SmtpClient();

            // param must hold MailUser, MailPass, MailFrom, MailServer and MailServerPort. A
            // missing key gives null from the Hashtable, so ToString throws.
            NetworkCredential networkCredential
                                = new NetworkCredential(param["MailUser"].ToString(), param["MailPass"].ToString());

            using (MailMessage message = new MailMessage())
            {
                //(3)送信元メールアドレス取得
                MailAddress from = new MailAddress(param["MailFrom"].ToString(), "システム管理");

                //(4)メール送信サーバの取得
                smtp.Host = param["MailServer"].ToString();
                // A blank port keeps the SmtpClient default port, 25.
                if (param["MailServerPort"].ToString() != "")
                {
                    smtp.Port = int.Parse(param["MailServerPort"].ToString());
                }
                smtp.UseDefaultCredentials = false;
                smtp.Credentials = networkCredential;
                // Idle pooled connections to the server are dropped after 1000 ms.
                smtp.ServicePoint.MaxIdleTime = 1000;

                //■　暗号化された SMTP 接続を使うか
                smtp.EnableSsl = true;

                //(5)送信元メールアドレス設定
                message.From = from;

                // メール件名
                message.Subject = strMailTitle;

                //(6)メール本文
                message.IsBodyHtml = true;
                message.Body = strMailBody;

                //ファイル添付、例：添付ファイルのパス
                if (null != arrAttach)
                {
                    foreach (string attach in arrAttach)
                    {
                        if (null != attach)
                        {
                            // Attachment opens the file at once. Disposing the MailMessage at the
                            // end of the using block releases it, so the caller can delete the
                            // file after this method returns.
                            message.Attachments.Add(new Attachment(attach));
                        }
                    }
                }

                //(7)宛先(MAIL_TO)メールアドレス取得
                if (null != aryMailTo)
                {
                    foreach (string to in aryMailTo)
                    {
                        // "<>" is what an empty address becomes once MailAddressTableToArray wraps
                        // it in angle brackets, so such entries are left out; the CC and BCC loops
                        // apply the same test.
                        if (to != null && to != "<>")
                        {
                            message.To.Add(to);
                        }
                    }
                }

                if (null != aryCC)
                {
                    foreach (string cc in aryCC)
                    {
                        if (cc != null && cc != "<>")
                        {
                            message.CC.Add(cc);
                        }
                    }
                }

                if (null != aryBCC)
                {
                    foreach (string bcc in aryBCC)
                    {
                        if (bcc != null && bcc != "<>")
                        {
                            message.Bcc.Add(bcc);
                        }
                    }
                }

                try
                {
                    smtp.Send(message);

                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    return "メールが送信できない";
                }
            }
            return String.Empty;
        }
    }
}

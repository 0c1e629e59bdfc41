/*
 * Sends a contact-request email over SMTP with SSL, built from a ContactInfoModel. SendMail takes
 * the port and host from the SMTP_PORT and SMTP_HOST environment variables, using defaults when
 * needed. It sends the HTML from GetHTMLBody to a fixed recipient and reports success as a bool.
 * Every exception becomes false, and the send is synchronous, so the caller blocks until it
 * finishes.
 */
using GalreVo.Constants;
using GalreVo.Manager;
using GalreVo.Models;
using System;
using System.Net;
using System.Net.Mail;

namespace GalreVo.Helper
{
    public class Mail
    {
        public static bool SendMail(ContactInfoModel contactInfo)
        {
            bool isSuccess = false;
            try
            {
                using MailMessage mail = new MailMessage();
                mail.From = new MailAddress("device.contact@mail.example");
                
                using SmtpClient SmtpServer = new SmtpClient();
                // When SMTP_PORT is unset or not an integer, the port falls back to 587. For
                // example, "2525" gives 2525 and "abc" gives 587.
                SmtpServer.Port = int.TryParse(Environment.GetEnvironmentVariable("SMTP_PORT"), out int port) ? port : 587;
                SmtpServer.EnableSsl = true;
                SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                SmtpServer.UseDefaultCredentials = false;
                SmtpServer.Credentials = new System.Net.NetworkCredential("device.contact@mail.example", "SMTP_PASSWORD_PLACEHOLDER");
                // Only a missing variable falls back to the default host. A set but empty value is
                // used as it is.
                SmtpServer.Host = Environment.GetEnvironmentVariable("SMTP_HOST") ?? "smtp.gmail.com";
                
                mail.To.Add(new MailAddress("device.contact@mail.example"));
                mail.IsBodyHtml = true;

                mail.Subject = "Request Information letter";
                mail.Body = GetHTMLBody(contactInfo);
                SmtpServer.Send(mail);
                // This is reached only if Send returned without throwing.
                isSuccess = true;
            }
            catch (SmtpException)
            {
                isSuccess = false;
            }
            catch (Exception)
            {
                isSuccess = false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Each user-supplied field is HTML-encoded before interpolation, so markup characters
        /// display as text. For example, "a&lt;b" becomes "a&amp;lt;b".
        /// </summary>
        private static string GetHTMLBody(ContactInfoModel contactInfo)
        {
            string message = $@"<html>
                      <body>
                      <p>Hi Team,</p>
                      <p>I would like to have detailed information on 'Bluetooth Frequency to Analog Converter' Devices . I would be very thankful to you if you could send me a detailed catalogue regarding the product, so that I can reassure myself before buying the same.</p>
                      <p> Find details below for further communication : </p>
                      <p> Name : {WebUtility.HtmlEncode(contactInfo.Name)} </p>  
                      <p> Email ID : {WebUtility.HtmlEncode(contactInfo.EmailID)}</p>      
                      <p> Contact No : {WebUtility.HtmlEncode(contactInfo.ContactDetail)}</p>  
                      <p> Message : {WebUtility.HtmlEncode(contactInfo.MessageText)}</p>  
                      <p> I hope you will consider my request and send me the details at the earliest.</p>  
                      <p>Thanks.</p>
                      </body>
                      </html>
                     ";
            return message;
        }
    }
}

/*
 * Sends a mail message through an Exchange Web Services binding from the injected factory, turning
 * the message, recipients and attachments into EWS request types. Without attachments the message
 * is created with send-only disposition in one call. With attachments it is first saved as a
 * draft, the attachments are added to that item, and the returned root item id is then sent, with
 * a copy saved to Sent Items. The process-wide certificate validation callback is replaced for the
 * duration of a send and then restored.
 */
using Rendario.Mail.ExchangeService;
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Rendario.Mail
{
    /// <summary>
    /// Provides a mechanism to send emails to an exchange server.
    /// </summary>
    public class ExchangeSender : ISender
    {
        /// <summary>
        /// This is the only state the sender keeps; each SendMail call asks it for a new binding
        /// and disposes that binding when done.
        /// </summary>
        private readonly IExchangeBindingFactory exchangeBindingFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExchangeSender" /> class.
        /// </summary>
        /// <param name="inFactory">The binding factory.</param>
        public ExchangeSender(IExchangeBindingFactory inFactory)
        {
            Checker.CheckNotNull(inFactory, "inFactory");
            exchangeBindingFactory = inFactory;
        }

        /// <summary>
        /// Sends the email message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="server">The server.</param>
        /// <param name="credentials">The credentials.</param>
        /// <param name="attachments">The attachments.</param>
        public void SendMail(MailMessage message, MailServerSettings server, Credentials credentials, Attachment[] attachments)
        {
            Checker.CheckNotNull(message, "message");
            Checker.CheckNotNull(server, "server");
            Checker.CheckNotNull(credentials, "credentials");

            // The callback is static on ServicePointManager and so applies to every HTTPS request
            // in the process; saving it here lets the finally block put it back even when sending
            // throws.
            var originalCallback = ServicePointManager.ServerCertificateValidationCallback;
            try
            {
                // The replacement accepts a server certificate only when the SSL policy check
                // reported no errors, so a name mismatch, an untrusted chain or a missing
                // certificate makes the request fail.
                ServicePointManager.ServerCertificateValidationCallback = delegate(object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                {
                    return errors == SslPolicyErrors.None;
                };

                var exchangeMessage = new MessageType
                {
                    Subject = message.Subject,
                    Body = new BodyType
                       {
                           Value = message.Body,
                           BodyType1 = message.BodyFormat == MessageBodyFormat.Html ? 
                               BodyTypeType.HTML :
                               BodyTypeType.Text,
                       },
                    ToRecipients = message.Recipients.Select(recipient =>
                    new EmailAddressType
                        {
                            EmailAddress = recipient.Address,
                            Name = recipient.DisplayName
                        }).ToArray()
                };

                using (var exchangeService = exchangeBindingFactory.GetBinding(new ExchangeBindingData(server, credentials)))
                {
                    // Null and zero-length arrays both take the direct path; for example,
                    // attachments = new Attachment[0] gives useSave false, so CreateMessage sends
                    // at once, returns null, and nothing else runs.
                    var useSave = attachments != null && attachments.Length > 0;
                    var itemId = CreateMessage(exchangeService, exchangeMessage, useSave);
                    if (useSave)
                    {
                        // SendItem is given the root item id that CreateAttachment reports, not
                        // the id returned by CreateMessage.
                        var uploadedItemId = CreateAttachment(exchangeService, itemId, attachments);
                        SendItem(exchangeService, uploadedItemId);
                    }
                }
            }
            catch (WebException webException)
            {
                HandleWebException(webException);
            }
            catch (SendMailException)
            {
                // Rethrown unchanged so the general catch below does not wrap it again as an
                // Unknown error.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure inside the try, including those from the factory or from
                // building requests, becomes an Unknown error and keeps the original exception as
                // its inner exception.
                throw new SendMailException(SendMailErrorCategory.Unknown,
                    "Unknown error during sending procedure. " + exception.Message, exception);
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = originalCallback;
            }
        }

        /// <summary>
        /// With saveOnly, the item is stored as a draft and its id is extracted. Otherwise Exchange
        /// sends it right away, no id is needed, and null is returned.
        /// </summary>
        private static ItemIdType CreateMessage(IExchangeService exchangeService, MessageType message, bool saveOnly)
        {
            Checker.CheckNotNull(exchangeService, "exchangeService");
            var createItem = new CreateItemType
                                 {
                                     Items = new NonEmptyArrayOfAllItemsType
                                                 {
                                                     Items = new MessageType[]{message},
                                                 },
                                     MessageDispositionSpecified = true,
                                     MessageDisposition = saveOnly ? MessageDispositionType.SaveOnly : MessageDispositionType.SendOnly
                                 };
            var response = exchangeService.CreateItem(createItem);
            // Errors are checked before the id is extracted, so a failed create throws
            // SendMailException instead of extracting from an error response.
            HandleEwsMessages(response);
            if (!saveOnly)
            {
                return null;
            }
            return exchangeService.ExtractCreatedItemId(response);
        }

        private static ItemIdType CreateAttachment(IExchangeService exchangeService, ItemIdType itemId, Attachment[] attachments)
        {
            Checker.CheckNotNull(exchangeService, "exchangeService");
            // The caller takes this path only when useSave is true, so at least one attachment is
            // present.
            Checker.Check(attachments.Length > 0, "attachments.Length");
            var createAttachment = new CreateAttachmentType
                                       {
                                           ParentItemId = itemId,
                                           Attachments = attachments.Select(attachment =>
                                            new FileAttachmentType
                                                {
                                                    Name = attachment.Name,
                                                    Content = attachment.Data
                                                }).ToArray()
                                       };
            var response = exchangeService.CreateAttachment(createAttachment);
            HandleEwsMessages(response);
            return exchangeService.ExtractRootItemId(response);
        }

        private static void SendItem(IExchangeService exchangeService, ItemIdType itemId)
        {
            Checker.CheckNotNull(exchangeService, "exchangeService");
            // Setting SaveItemToFolder with the distinguished sentitems folder keeps a copy in
            // Sent Items after sending.
            var sendItem = new SendItemType
                               {
                                   ItemIds = new ItemIdType[] { itemId },
                                   SavedItemFolderId = new TargetFolderIdType
                                                           {
                                                               Item = new DistinguishedFolderIdType
                                                                          {
                                                                              Id = DistinguishedFolderIdNameType.sentitems,
                                                                          }
                                                           },
                                   SaveItemToFolder = true,
                               };
            var response = exchangeService.SendItem(sendItem);
            HandleEwsMessages(response);
        }

        /// <summary>
        /// This method always throws. Status is checked first, so a timeout is reported as
        /// Connectivity whatever its message text says. After that, the exception message is
        /// matched as text, and anything that is neither Bad Gateway nor Unauthorized falls through
        /// to a generic Connectivity error.
        /// </summary>
        private static void HandleWebException(WebException webException)
        {
            if (webException.Status == WebExceptionStatus.Timeout)
            {
                throw new SendMailException(SendMailErrorCategory.Connectivity,
                    "Connection timed out. " + webException.Message, webException);
            }
            if (webException.Message.Contains("Bad Gateway"))
            {
                throw new SendMailException(SendMailErrorCategory.Connectivity,
                    "Network connection error. " + webException.Message, webException);
            }
            // This is the only branch here that reports the Authentication category.
            if (webException.Message.Contains("Unauthorized"))
            {
                throw new SendMailException(SendMailErrorCategory.Authentication,
                    "Network connection error. " + webException.Message, webException);
            }
            throw new SendMailException(SendMailErrorCategory.Connectivity,
                "Network related error. " + webException.Message, webException);
        }

        /// <summary>
        /// Throws on the first response message whose class is Error, using that message's text.
        /// Warnings and successes are ignored, and the method returns normally when no message is
        /// an error.
        /// </summary>
        private static void HandleEwsMessages(BaseResponseMessageType response)
        {
            var responseMessages = response.ResponseMessages.Items;
            foreach (var error in responseMessages.Where(message => message.ResponseClass == ResponseClassType.Error))
            {
                throw new SendMailException(SendMailErrorCategory.Sending, error.MessageText);
            }
        }
    }
}

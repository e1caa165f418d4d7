/*
 * Describes the three EWS operations the mail code needs and implements them as a SOAP proxy whose
 * calls go through SoapHttpClientProtocol.Invoke, with XML-serializable request and response
 * classes below. Each call sends RequestServerVersionValue as a SOAP header. The two Extract
 * methods read ids out of responses so they can be passed to a following request:
 * ExtractCreatedItemId gives the id of a created item, and ExtractRootItemId gives that item's id
 * with the change key reported after attaching.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Rendario.Mail.ExchangeService
{
    /// <summary>The calls that ExchangeSender makes to an Exchange server.</summary>
    public interface IExchangeService : IDisposable
    {
        /// <summary>Creates items such as messages.</summary>
        CreateItemResponseType CreateItem(CreateItemType request);
        /// <summary>Attaches files to an item.</summary>
        CreateAttachmentResponseType CreateAttachment(CreateAttachmentType request);
        /// <summary>Sends saved items.</summary>
        SendItemResponseType SendItem(SendItemType request);
        /// <summary>Gets the id of the first item created.</summary>
        ItemIdType ExtractCreatedItemId(CreateItemResponseType response);
        /// <summary>Gets the id and new change key of the item attached to.</summary>
        ItemIdType ExtractRootItemId(CreateAttachmentResponseType response);
    }

    /// <summary>The EWS client proxy: SOAP calls to https://{server}/EWS/Exchange.asmx.</summary>
    [WebServiceBinding(Namespace = Ews.Messages)]
    [SoapDocumentService(Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
    public class ExchangeServiceBinding : SoapHttpClientProtocol, IExchangeService
    {
        /// <summary>The version header sent with every call.</summary>
        public RequestServerVersion RequestServerVersionValue;

        /// <inheritdoc />
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ews.Messages + "/CreateItem")]
        [return: XmlElement("CreateItemResponse")]
        public CreateItemResponseType CreateItem([XmlElement("CreateItem")] CreateItemType request)
        {
            // Invoke serializes the request under the CreateItem element, posts it, and returns
            // the deserialized return values, of which the response element is the first.
            return (CreateItemResponseType)Invoke("CreateItem", new object[] { request })[0];
        }

        /// <inheritdoc />
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ews.Messages + "/CreateAttachment")]
        [return: XmlElement("CreateAttachmentResponse")]
        public CreateAttachmentResponseType CreateAttachment([XmlElement("CreateAttachment")] CreateAttachmentType request)
        {
            return (CreateAttachmentResponseType)Invoke("CreateAttachment", new object[] { request })[0];
        }

        /// <inheritdoc />
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ews.Messages + "/SendItem")]
        [return: XmlElement("SendItemResponse")]
        public SendItemResponseType SendItem([XmlElement("SendItem")] SendItemType request)
        {
            return (SendItemResponseType)Invoke("SendItem", new object[] { request })[0];
        }

        /// <inheritdoc />
        public ItemIdType ExtractCreatedItemId(CreateItemResponseType response)
        {
            // Assumes the first response message is an item-info message holding at least one
            // item; a response with no messages or no items throws rather than returning null.
            return ((ItemInfoResponseMessageType)response.ResponseMessages.Items[0]).Items[0].ItemId;
        }

        /// <inheritdoc />
        public ItemIdType ExtractRootItemId(CreateAttachmentResponseType response)
        {
            // Attaching changes the parent item, so its id and current change key are read from
            // the root fields of the first attachment's id rather than from the earlier CreateItem
            // result.
            var id = ((AttachmentInfoResponseMessageType)response.ResponseMessages.Items[0]).Attachments[0].AttachmentId;
            return new ItemIdType { Id = id.RootItemId, ChangeKey = id.RootItemChangeKey };
        }
    }

    /// <summary>The XML namespaces of EWS.</summary>
    public static class Ews
    {
        /// <summary>
        /// Messages names the operation elements and SOAP actions; Types names the schema classes
        /// nested in them.
        /// </summary>
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    // The EWS schema types, with the members that the calls use.

    [XmlRoot(Namespace = Ews.Types)]
    public class RequestServerVersion : SoapHeader
    {
        /// <summary>
        /// Written as the Version attribute of the header element; the enum member name is sent as
        /// its text.
        /// </summary>
        [XmlAttribute]
        public ExchangeVersionType Version { get; set; }
    }

    public enum ExchangeVersionType
    {
        Exchange2007_SP1
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
        [XmlAttribute]
        public string ChangeKey { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class MessageType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public BodyType Body { get; set; }
        /// <summary>
        /// Serialized as a ToRecipients element wrapping one Mailbox element per address.
        /// </summary>
        [XmlArrayItem("Mailbox")]
        public EmailAddressType[] ToRecipients { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class BodyType
    {
        /// <summary>
        /// The property cannot be named BodyType inside a class of that name, so the attribute name
        /// is set here.
        /// </summary>
        [XmlAttribute("BodyType")]
        public BodyTypeType BodyType1 { get; set; }
        /// <summary>
        /// The body string becomes the element's text content.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    public enum BodyTypeType
    {
        /// <summary>
        /// XmlSerializer writes the member name, so the casing here must match the schema's values.
        /// </summary>
        HTML,
        Text
    }

    [XmlType(Namespace = Ews.Types)]
    public class EmailAddressType
    {
        public string Name { get; set; }
        public string EmailAddress { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class NonEmptyArrayOfAllItemsType
    {
        /// <summary>
        /// Each message is written directly as a Message child, with no extra wrapper element.
        /// </summary>
        [XmlElement("Message")]
        public MessageType[] Items { get; set; }
    }

    public class CreateItemType
    {
        public NonEmptyArrayOfAllItemsType Items { get; set; }
        [XmlAttribute]
        public MessageDispositionType MessageDisposition { get; set; }
        /// <summary>
        /// XmlSerializer writes MessageDisposition only when this flag is true; XmlIgnore keeps the
        /// flag itself out of the XML.
        /// </summary>
        [XmlIgnore]
        public bool MessageDispositionSpecified { get; set; }
    }

    public enum MessageDispositionType
    {
        SaveOnly,
        SendOnly
    }

    [XmlType(Namespace = Ews.Types)]
    public class AttachmentIdType
    {
        [XmlAttribute]
        public string RootItemId { get; set; }
        [XmlAttribute]
        public string RootItemChangeKey { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class FileAttachmentType
    {
        public AttachmentIdType AttachmentId { get; set; }
        public string Name { get; set; }
        public byte[] Content { get; set; }
    }

    public class CreateAttachmentType
    {
        public ItemIdType ParentItemId { get; set; }
        /// <summary>
        /// A wrapper Attachments element holds one FileAttachment child per file, in the types
        /// namespace.
        /// </summary>
        [XmlArrayItem("FileAttachment", Namespace = Ews.Types)]
        public FileAttachmentType[] Attachments { get; set; }
    }

    public class SendItemType
    {
        [XmlArrayItem("ItemId", Namespace = Ews.Types)]
        public ItemIdType[] ItemIds { get; set; }
        public TargetFolderIdType SavedItemFolderId { get; set; }
        [XmlAttribute]
        public bool SaveItemToFolder { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class TargetFolderIdType
    {
        /// <summary>
        /// Serialized as a DistinguishedFolderId element whose Id attribute names the folder.
        /// </summary>
        [XmlElement("DistinguishedFolderId")]
        public DistinguishedFolderIdType Item { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class DistinguishedFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Lowercase because the member name is sent verbatim as the folder id.
        /// </summary>
        sentitems
    }

    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    public class ResponseMessageType
    {
        public string MessageText { get; set; }
        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    public class ItemInfoResponseMessageType : ResponseMessageType
    {
        [XmlArrayItem("Message", Namespace = Ews.Types)]
        public MessageType[] Items { get; set; }
    }

    public class AttachmentInfoResponseMessageType : ResponseMessageType
    {
        [XmlArrayItem("FileAttachment", Namespace = Ews.Types)]
        public FileAttachmentType[] Attachments { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// On reading, the element name picks the class to create: create-item and
        /// create-attachment messages get their typed lists, while a send-item message carries
        /// nothing beyond the base fields.
        /// </summary>
        [XmlElement("CreateItemResponseMessage", typeof(ItemInfoResponseMessageType))]
        [XmlElement("CreateAttachmentResponseMessage", typeof(AttachmentInfoResponseMessageType))]
        [XmlElement("SendItemResponseMessage", typeof(ResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    public class BaseResponseMessageType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    /// <summary>
    /// The three response classes add no members; separate types give each operation its own return
    /// type for its XmlElement mapping.
    /// </summary>
    public class CreateItemResponseType : BaseResponseMessageType
    {
    }

    public class CreateAttachmentResponseType : BaseResponseMessageType
    {
    }

    public class SendItemResponseType : BaseResponseMessageType
    {
    }
}

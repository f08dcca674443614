using System.Collections.Generic;

namespace WELBETOR
{
namespace Activation
{
/// <summary>
/// A request letter to the activation address with the contact details and one attachment.
/// </summary>
internal class Letter
{
	/// <summary>
	/// The attachment list holds the name shown in the letter, then the path of the file on disk.
	/// </summary>
	public Letter(ContactInfo contactInfo, List<string> attachment)
	{
		To = Properties.Resources.MailToAddress;
		Subject = contactInfo.ToLetterSubject();
		Body = contactInfo.ToLetterContent();
		AttachmentName = attachment[0];
		AttachmentPath = attachment[1];
	}

	public string To { get; }

	public string Subject { get; }

	public string Body { get; }

	public string AttachmentName { get; }

	public string AttachmentPath { get; }
}

}
}

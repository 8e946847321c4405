/*
 * Plain document record with the same fields as APIDocument, but as ordinary auto-properties. Id
 * carries Realm's PrimaryKey attribute, yet the class has no Realm base type and raises no change
 * notices.
 */
using Realms;
using System.ComponentModel;

namespace Pelrevio.Core.Models;

public class APIFolderDocument
{
	#region Properties

	[PrimaryKey]
	public long Id { get; set; }

	public long Client_Id { get; set; }

	public string Label { get; set; }

	public string Client_Name { get; set; }

	public string Description { get; set; }

	public long TemplateId { get; set; }

	public long Folder_Id { get; set; }

	public string Type { get; set; }

	public string TemplateName { get; set; }

	public long TemplateTypeId { get; set; }

	public bool Accessible { get; set; }

	#endregion Properties
}

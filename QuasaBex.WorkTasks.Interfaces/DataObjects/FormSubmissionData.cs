/*
 * Holds one submitted form as a row of the WT_SubmittedFillForms table, with columns mapped
 * through MapsToColumn attributes and JSON output limited to Title, Version, InstanceXml and
 * ItemInConflict. UpdateStatement turns the current field values into one literal SQL UPDATE keyed
 * by Id. CloneAndEncrypt copies the record and encrypts only the copy's InstanceXml, while
 * EncryptData and DecryptData change InstanceXml in place, so a caller must track which state an
 * instance is in.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
	[DebuggerNonUserCode]
	[global::SQLite.Table("WT_SubmittedFillForms")]
	public class FormSubmissionData : GenericData
	{
		/// <summary>
		/// A new record gets a fresh random Guid as its row key.
		/// </summary>
		public FormSubmissionData()
		{
			Id = Guid.NewGuid();
		}

		/// <summary>
		/// Used when rebuilding an existing row, so the caller's key is kept.
		/// </summary>
		public FormSubmissionData(Guid id)
		{
			Id = id;
		}

		[JsonIgnore]
		public override string TableName { get { return "WT_SubmittedFillForms"; } }

		[JsonIgnore]
		public override string IdFieldName { get { return "Id"; } }

		[MapsToColumn("Id", DbType.String)]
		[JsonIgnore]
		public Guid Id { get; set; }

		[MapsToColumn("FormId", DbType.String)]
		[JsonIgnore]
		public Guid FormId { get; set; }

		[MapsToColumn("Title", DbType.String)]
		public string Title { get; set; }

		[MapsToColumn("Version", DbType.String)]
		public string Version { get; set; }

		[MapsToColumn("InstanceXml", DbType.String)]
		public string InstanceXml { get; set; }

		[MapsToColumn("UpdatedDateTime", DbType.String)]
		[JsonIgnore]
		public DateTime UpdatedDateTime { get; set; }

		[MapsToColumn("IsSubmitted", DbType.Int32)]
		[JsonIgnore]
		public SubmissionStatus IsSubmitted { get; set; }

		[MapsToColumn("ItemInConflict", DbType.Int32)]
		public bool ItemInConflict { get; set; }

		[MapsToColumn("ErrorMessage", DbType.String)]
		[JsonIgnore]
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Writes FormId and Version nowhere, so they cannot change through this statement; the
		/// date uses an invariant, sortable format such as 2024-01-05 13:07:00.
		/// </summary>
		[JsonIgnore]
		public string UpdateStatement
		{
			get
			{
				var statement = new StringBuilder("UPDATE ");
				statement.Append(TableName);

				statement.AppendFormat(CultureInfo.InvariantCulture,
					" SET {0} = '{1}',", "UpdatedDateTime", UpdatedDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

				statement.AppendFormat(CultureInfo.InvariantCulture,
					" {0} = {1},", "IsSubmitted", (int)IsSubmitted);

				statement.AppendFormat(CultureInfo.InvariantCulture,
					" {0} = '{1}',", "Title", EscapeSqlText(Title));

				statement.AppendFormat(CultureInfo.InvariantCulture,
					" {0} = '{1}',", "InstanceXML", EscapeSqlText(InstanceXml));

				statement.AppendFormat(CultureInfo.InvariantCulture,
					" {0} = '{1}',", "ErrorMessage", EscapeSqlText(ErrorMessage));

				statement.AppendFormat(CultureInfo.InvariantCulture,
					" {0} = {1}", "ItemInConflict", ItemInConflict ? 1 : 0);// Here ItemInConflict value store as either 1 or 0 in database (since database does not contain bool data type).

				// The "B" format puts braces around the Guid, so stored Ids must use the same form
				// for the WHERE clause to match.
				statement.AppendFormat(CultureInfo.InvariantCulture,
					" WHERE {0} = '{1}'", "Id", Id.ToString("B"));

				return statement.ToString();
			}
		}

		/// <summary>
		/// Doubling quotes keeps a value inside its SQL literal, e.g. Bob's becomes Bob''s; a null
		/// stays null, which AppendFormat writes as an empty string, giving ''.
		/// </summary>
		private static string EscapeSqlText(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		public FormSubmissionData CloneAndEncrypt(ICryptographyProvider cryptographyProvider)
		{
			// Encrypting the copy leaves this instance's InstanceXml unchanged.
			var myClone = Clone();
			myClone.EncryptData(cryptographyProvider);
			return myClone;
		}

		public FormSubmissionData Clone()
		{
			// The constructor's new Guid is overwritten by Id, so the clone keeps the same row
			// key.
			return new FormSubmissionData
			{
				Id = Id,
				FormId = FormId,
				Title = Title,
				Version = Version,
				InstanceXml = InstanceXml,
				UpdatedDateTime = UpdatedDateTime,
				IsSubmitted = IsSubmitted,
				ItemInConflict = ItemInConflict,
				ErrorMessage = ErrorMessage
			};
		}

		public void EncryptData(ICryptographyProvider cryptographyProvider)
		{
			// The null check throws before InstanceXml is touched, so a failed call leaves the
			// data as it was.
			if (cryptographyProvider == null) throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");

			InstanceXml = cryptographyProvider.EncryptData(InstanceXml);
		}

		public void DecryptData(ICryptographyProvider cryptographyProvider)
		{
			if (cryptographyProvider == null) throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");

			InstanceXml = cryptographyProvider.DecryptData(InstanceXml);
		}
	}
}

/*
 * Turns an authorization message into one pipe-delimited line for each authorization detail, pads
 * each field to a fixed width, and exports every line. parseXml builds the lines in
 * AuthData.exportData. validate rewrites each line in place as padded fields followed by uuid.
 * export writes each line, or an error export when AuthData reports one.
 */
using Common;
using System;
using System.Collections;
using System.Xml;

namespace MelraFen
{
	internal class HASAuths : HASExportable
	{
		private HASAuthorizations AuthData;

		public string strPatientAccount;

		public string strPatientMR;

		private HasPatient hasPatient;

		public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
		{
			zenvoriaSystem = zenvoriaSys;
			AuthData = new HASAuthorizations();
			hasPatient = new HasPatient(zenvoriaSystem);
			doc.LoadXml(xml);
			string blankField = "";
			string blankField2 = "";
			string blankField3 = "";
			ArrayList detailLines = new ArrayList();
			strPatientAccount = getTextForTag(doc, "PATIENT_CODE").ToUpper();
			strPatientMR = getTextForTag(doc, "PATIENT_MR_NUM").ToUpper();
			string insuranceCode = getTextForTag(doc, "INSURANCE_CODE").ToUpper();
			// Each AUTHORIZATION is reloaded as its own document, so the tag lookups below find
			// only that authorization's values.
			foreach (XmlNode authNode in doc.GetElementsByTagName("AUTHORIZATION"))
			{
				XmlDocument authDoc = new XmlDocument();
				authDoc.LoadXml(authNode.OuterXml);
				string authId = getTextForTag(authDoc, "ID", 0);
				string authAction = getTextForTag(authDoc, "ACTION", 0);
				string authNum = getTextForTag(authDoc, "AUTHORIZATION_NUM", 0);
				string startDate = getTextForTag(authDoc, "START_DATE", 0);
				startDate = startDate.Replace("/", "");
				string endDate = getTextForTag(authDoc, "END_DATE", 0);
				endDate = endDate.Replace("/", "");
				string notes = "";
				// When the message has a COMMENTS element anywhere, its text is used as the note
				// for every authorization and replaces each authorization's own NOTES.
				notes = ((doc.SelectSingleNode("//COMMENTS") == null) ? getTextForTag(authDoc, "NOTES", 0) : getTextForTag(doc, "COMMENTS"));
				string header = strPatientAccount + "|" + strPatientMR + "|" + insuranceCode + "|" + blankField2 + "|" + blankField3 + "|" + startDate + "|" + endDate + "|" + authNum + "|" + blankField + "|" + notes + "|" + authAction + "|" + authId;
				foreach (XmlNode detailNode in authDoc.GetElementsByTagName("DETAIL"))
				{
					XmlDocument detailDoc = new XmlDocument();
					detailDoc.LoadXml(detailNode.OuterXml);
					string detailId = getTextForTag(detailDoc, "ID", 0);
					string detailAction = getTextForTag(detailDoc, "ACTION", 0);
					string discipline = getTextForTag(detailDoc, "DISCIPLINE", 0);
					string billingCode = getTextForTag(detailDoc, "BILLING_CODE", 0);
					string authorized = getTextForTag(detailDoc, "AUTHORIZED", 0);
					string basis = getTextForTag(detailDoc, "BASIS", 0);
					// Keeps only the first letter, upper-cased; an empty value stays empty because
					// Math.Min limits the length to 0.
					basis = basis.Substring(0, Math.Min(1, basis.Length)).ToUpper();
					string period = getTextForTag(detailDoc, "PERIOD", 0);
					period = period.Substring(0, Math.Min(1, period.Length)).ToUpper();
					string duration = getTextForTag(detailDoc, "DURATION", 0);
					detailLines.Add("|" + detailAction + "|" + discipline + "|" + billingCode + "|" + authorized + "|" + basis + "|" + period + "|" + duration + "|" + detailId);
				}
				// An authorization with no DETAIL still produces one line, with the detail fields
				// left empty.
				if (detailLines.Count == 0)
				{
					AuthData.exportData.Add(header + "|||||||||");
				}
				else
				{
					foreach (string detailLine in detailLines)
					{
						AuthData.exportData.Add(header + detailLine);
					}
				}
				header = "";
				// Cleared so the next authorization does not repeat this one's detail lines.
				detailLines.Clear();
				// Set inside the loop, so a message without any AUTHORIZATION leaves the name
				// unset.
				strHASCodeName = hasPatient.getName(strPatientAccount);
			}
		}

		public override void validate()
		{
			string sData = "";
			string fieldValue = "";
			// Verify runs before the lines are rewritten, and any errMsg it leaves is checked
			// later in export.
			AuthData.Verify(zenvoriaSystem);
			for (int i = 0; i < AuthData.exportData.Count; i++)
			{
				string[] fields = new string[AuthData.iFieldCount];
				fields = AuthData.exportData[i].ToString().Split('|');
				for (int j = 0; j < AuthData.iFieldCount; j++)
				{
					// Field j is padded or cut to the width stored at authData[j], so a line's
					// field order has to match that width table.
					fieldValue = validateLength(fields[j], AuthData.authData[j], AuthData.padChar);
					sData += fieldValue;
				}
				AuthData.exportData[i] = sData + uuid;
				sData = "";
			}
		}

		public override bool export()
		{
			// Only the last line's outcome is returned, and a list with no lines returns false.
			bool result = false;
			foreach (string exportLine in AuthData.exportData)
			{
				exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><AUTHORIZATIONS></AUTHORIZATIONS></HHSOS>");
				exportDoc.SelectSingleNode("/HHSOS/AUTHORIZATIONS").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
				strMessage = string.Format("Admit# {0} {1}", strPatientMR, AuthData.errMsg);
				// errMsg is the same for every line, so either every line is written or every line
				// becomes an error export.
				if (string.IsNullOrEmpty(AuthData.errMsg))
				{
					dataFileFlag = true;
					export(false, true);
					export(exportLine);
					result = true;
				}
				else
				{
					export(true);
					result = false;
				}
			}
			return result;
		}

		protected override void logRecord(Utilities log, string path, string msg)
		{
			log.LogAuth(path, msg);
		}
	}
}

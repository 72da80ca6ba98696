/*
 * Builds an employee entity from a caregiver (USER) message and exports it through HasEntity.
 * parseXml fills caregiversEntity from the XML and, through a typed deserialization, its list of
 * state IDs. validate and export then hand off to the entity's own Validate and Export.
 */
using Common;
using MelraFen.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace MelraFen
{
	internal class HASCaregivers : HASExportable
	{
		private HasEntity caregiversEntity = new HasEntity();

		public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
		{
			zenvoriaSystem = zenvoriaSys;
			caregiversEntity.zenvoriaSystem = zenvoriaSys;
			doc.LoadXml(xml);
			try
			{
				// Only the state IDs come from the typed USER object; if deserialization fails,
				// the error and the raw XML are logged and the rest of parsing still runs.
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(USER));
				StringReader textReader = new StringReader(xml);
				USER user = (USER)xmlSerializer.Deserialize(textReader);
				List<StateID> stateIds = new List<StateID>();
				if (user.STATE_IDS != null)
				{
					for (int i = 0; i < user.STATE_IDS.STATE_ID.Count; i++)
					{
						StateID stateID = new StateID();
						stateID.StateCode = user.STATE_IDS.STATE_ID[i].STATE;
						stateID.StateId = user.STATE_IDS.STATE_ID[i].ID;
						stateIds.Add(stateID);
					}
					caregiversEntity.stateIDsList = stateIds;
				}
			}
			catch (Exception ex)
			{
				// The log file is named after the third backslash-separated part of
				// sClinicalFolder, so a value like "D:\\Data\\Agency" gives
				// "Agency-CareGiver.txt".
				string[] folderParts = zenvoriaSystem.getSystemValue("sClinicalFolder").Split('\\');
				Utility.writeLog("C:\\Windows\\Temp\\" + folderParts[2] + "-CareGiver.txt", ex.Message + " \r\n" + xml);
			}
			caregiversEntity.strEntityType = "Employee";
			caregiversEntity.strNameFirst = getTextForTag(doc, "FIRST_NAME");
			caregiversEntity.strNameLast = getTextForTag(doc, "LAST_NAME");
			caregiversEntity.strNameSuffix = getTextForTag(doc, "TITLE");
			caregiversEntity.strAddress1 = getTextForTag(doc, "ADDRESS");
			caregiversEntity.strAddress2 = getTextForTag(doc, "ADDRESS2");
			caregiversEntity.strCity = getTextForTag(doc, "CITY");
			caregiversEntity.strStateCode = getTextForTag(doc, "STATE");
			caregiversEntity.strZipCode = getTextForTag(doc, "ZIP_CODE");
			caregiversEntity.strEmailAddr = getTextForTag(doc, "EMAIL");
			caregiversEntity.strEntityCode = getTextForTag(doc, "CAREGIVER_CODE");
			caregiversEntity.strUserName = getTextForTag(doc, "USER_NAME");
			caregiversEntity.strPayType = getTextForTag(doc, "PAY_TYPE");
			caregiversEntity.Foreign_Id = getIntForTag(doc, "HHSOS_ID");
			caregiversEntity.strDOB = getTextForTag(doc, "USER_DOB");
			// Anything other than "female" or "male" in any casing, including an empty value, is
			// stored as "O".
			switch (getTextForTag(doc, "USER_GENDER").ToLower())
			{
			case "female":
				caregiversEntity.strGender = "F";
				break;
			case "male":
				caregiversEntity.strGender = "M";
				break;
			default:
				caregiversEntity.strGender = "O";
				break;
			}
			// Only an explicit "no" sets PinNo to "N" and reads the EVV user name from USERNAME, a
			// different tag from USER_NAME; any other value, including empty, sets "Y" and a blank
			// EVV name.
			if (getTextForTag(doc, "IS_MCGP_MOBILE").ToLower() == "no")
			{
				caregiversEntity.strPinNo = "N";
				caregiversEntity.strEvvUserName = getTextForTag(doc, "USERNAME");
			}
			else
			{
				caregiversEntity.strEvvUserName = string.Empty;
				caregiversEntity.strPinNo = "Y";
			}
			// Any status other than exactly "A" is stored with the current local time as its
			// termination date.
			caregiversEntity.strIsActive = getTextForTag(doc, "STATUS");
			if (caregiversEntity.strIsActive == "A")
			{
				caregiversEntity.strTerminateDate = "";
			}
			else
			{
				caregiversEntity.strTerminateDate = DateTime.Now.ToString();
			}
			caregiversEntity.phones.Add("B", getTextForTag(doc, "PHONE_NUM"));
			caregiversEntity.phones.Add("F", getTextForTag(doc, "FAX_NUM"));
			caregiversEntity.phones.Add("C", getTextForTag(doc, "CELL_PHONE"));
			strHASCodeName = $"{caregiversEntity.strNameLast}, {caregiversEntity.strNameFirst}";
		}

		public override bool export()
		{
			exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><USERS></USERS></HHSOS>");
			exportDoc.SelectSingleNode("/HHSOS/USERS").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
			// The entity needs the clinical folder path set before its Export runs.
			caregiversEntity.strIfacePath = zenvoriaSystem.getSystemValue("sClinicalFolder");
			bool exported = caregiversEntity.Export();
			// The entity's message is copied whether or not the export succeeded.
			strMessage = caregiversEntity.strMessage;
			if (!exported)
			{
				export(true);
				return exported;
			}
			export(false, true);
			return exported;
		}

		public override void validate()
		{
			caregiversEntity.Validate();
		}

		protected override void logRecord(Utilities log, string path, string msg)
		{
			log.LogEntity(path, msg);
		}
	}
}

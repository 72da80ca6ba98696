-- Demo setup for running the MelraFen service here: the reference rows that the sample records in
-- records/ need. setup.sh replaces the $(...) placeholders with this machine's values and runs the
-- result with sqlcmd after Schema.sql has created both databases.

-- Default database: the agency list and the diagnosis codes (Diagnosis reads them from here when
-- the default database is named ZENVORIA).
USE ZENVORIA
GO
INSERT INTO Sys_Company ([DataBase], DataSource) VALUES ('$(AgencyDatabase)', '$(DataSource)')
INSERT INTO Adm_Diagnosis (Diagnosis_Code, Description, Expire_Date, Order_No, Icd_Version, Is_Surgical, Clinical_Group)
VALUES ('I10', 'Essential (primary) hypertension', '2099-12-31', 1, 10, 'N', 'MMTA_CARDIAC')
INSERT INTO Adm_Diagnosis (Diagnosis_Code, Description, Expire_Date, Order_No, Icd_Version, Is_Surgical, Clinical_Group)
VALUES ('E119', 'Type 2 diabetes mellitus without complications', '2099-12-31', 2, 10, 'N', 'MMTA_ENDO')
GO

USE $(AgencyDatabase)
GO
-- The agency's clinical interface settings (HHWebToHAS.SetupDataBase) and one care type
-- ("CODE description") for the authorization's discipline.
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalServer', '$(MachineName)')
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalDatabase', '$(AgencyDatabase)')
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalFolder', '$(ClinicalFolder)')
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalBaseUrl', '$(BaseUrl)')
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalUserId', '$(UserId)')
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalPW', '$(Password)')
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalSiteName', '$(SiteName)')
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalRePoll', '10')
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalReLogin', '1')
INSERT INTO Sys_System (Description, Text) VALUES ('sClinicalXML', 'N')
INSERT INTO Sys_System (Description, Text) VALUES ('sCareType01', 'RN Registered Nurse')
GO

-- Categories: county and unit checks of a new patient, location and level of care, document
-- types of orders and 485s, and the sex and birthday rows that a new employee gets.
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('county', '001', 'Demo County', 'Y')
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('Location of Care', 'HOME', 'Patient Home', 'Y')
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('Level of Care', 'RHC', 'Routine Home Care', 'Y')
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('Document Type', 'ORDER', 'Physician Order', 'Y')
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('Document Type', 'CO', 'Change Order', 'Y')
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('Document Type', 'VO', 'Verbal Order', 'Y')
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('Document Type', '485', 'Plan of Care', 'Y')
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('sex', 'F', 'Female', 'Y')
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('sex', 'M', 'Male', 'Y')
INSERT INTO Adm_Category (Category_Type, Category_Code, Description, Is_Active) VALUES ('Renewal Type', 'BDAY', 'Birthday', 'Y')
GO

-- Entities: the unit, a doctor, an employee (visit notes) and the OASIS agency whose taxonomy
-- code the sample OASIS record carries.
INSERT INTO Adm_Entity (Entity_Type, Entity_Code, Name_Last, Name_Full, Is_Active) VALUES ('unit', 'MAIN', 'Main Office', 'Main Office', 'Y')
INSERT INTO Adm_Entity (Entity_Type, Entity_Code, Name_First, Name_Last, Name_Full, State, Is_Active) VALUES ('Doctor', 'DRSEED', 'Alan', 'Seed', 'Seed, Alan', 'TX', 'Y')
INSERT INTO Adm_Entity (Entity_Type, Entity_Code, Name_First, Name_Last, Name_Full, State, Is_Active) VALUES ('Employee', '1001', 'Nora', 'Nurse', 'Nurse, Nora', 'TX', 'Y')
INSERT INTO Adm_Entity (Entity_Type, Entity_Code, Name_Last, Name_Full, Taxonomy_Code, Is_Active) VALUES ('OASIS Agency', 'AGENCY1', 'Demo Home Health', 'Demo Home Health', 'HHA0001', 'Y')
INSERT INTO Adm_Entity (Entity_Type, Entity_Code, Name_Last, Name_Full, Is_Active) VALUES ('Insurance', 'MEDICARE', 'Medicare', 'Medicare', 'Y')
INSERT INTO Ins_Master (Entity_ID, Insurance_Code, Plan_Code, Description, Is_PPS, PPS_Type, Bill_Edit_Types, Is_EVV, Is_EVV_Aggregator)
SELECT Entity_ID, 'MEDICARE', 'Master', 'Medicare', 'Y', 'Medicare', 'NNN', 'N', 'N' FROM Adm_Entity WHERE Entity_Type = 'Insurance' AND Entity_Code = 'MEDICARE'
GO

-- Charges: a skilled nursing visit, an aide visit and two direct care modalities.
INSERT INTO Chg_Master (Charge_Code, Description, Modality_ID, Is_Active, Is_Billable) VALUES ('SN01', 'Skilled Nursing Visit', 1, 'Y', 'Y')
INSERT INTO Chg_Master (Charge_Code, Description, Modality_ID, Is_Active, Is_Billable) VALUES ('HHA01', 'Home Health Aide Visit', 2, 'Y', 'Y')
INSERT INTO Chg_Master (Charge_Code, Description, Modality_ID, Is_Active, Is_Billable) VALUES ('PC01', 'Personal Care', 3, 'Y', 'Y')
INSERT INTO Chg_Master (Charge_Code, Description, Modality_ID, Is_Active, Is_Billable) VALUES ('HM01', 'Homemaking', 4, 'Y', 'Y')
GO

-- The existing patient DEMO1, admitted 10/01/2026 as DEMO1-01 with Medicare first, and its first
-- cert period (10/01/2026-11/29/2026) with a plan of care order (Foreign_ID 7000, the sample
-- diagnosis record's guid), its box-11 diagnosis note and a document received 10/20/2026.
INSERT INTO Pat_Master (Patient_Code, Soc_Sec_No, Name_First, Name_Last, Name_Full, Birth_Date, Create_User, Create_Date)
VALUES ('DEMO1', '123-45-6789', 'Dana', 'Demo', 'Demo, Dana', '1950-04-12', 'System', '2026-10-01')
INSERT INTO Pat_Admit (Patient_ID, Sequence, Med_Rec_No, Admit_Date, Create_User, Create_Date)
SELECT Patient_ID, 1, 'DEMO1-01', '2026-10-01', 'System', '2026-10-01' FROM Pat_Master WHERE Patient_Code = 'DEMO1'
INSERT INTO Pat_Insurance (Patient_ID, Admit_ID, Sequence, Insurance_ID, Modified_Date)
SELECT pa.Patient_ID, pa.Admit_ID, 1, im.Insurance_ID, '2026-10-01' FROM Pat_Admit pa, Ins_Master im
WHERE pa.Med_Rec_No = 'DEMO1-01' AND im.Insurance_Code = 'MEDICARE'
INSERT INTO Pat_Cert_Period (Patient_ID, Admit_ID, Start_Date, End_Date, Modified_Date)
SELECT Patient_ID, Admit_ID, '2026-10-01', '2026-11-29', '2026-10-01' FROM Pat_Admit WHERE Med_Rec_No = 'DEMO1-01'
INSERT INTO Pat_Order (Patient_ID, Admit_ID, Pat_Cert_ID, Order_Date, Ent_Doctor_ID, Is_Printed, Is_Signed, Is_Held, Cat_DocType_ID, Modified_Date, Foreign_ID)
SELECT pcp.Patient_ID, pcp.Admit_ID, pcp.Pat_Cert_ID, '2026-10-01',
    (SELECT Entity_ID FROM Adm_Entity WHERE Entity_Type = 'Doctor' AND Entity_Code = 'DRSEED'), 'Y', 'N', 'N',
    (SELECT Category_ID FROM Adm_Category WHERE Category_Type = 'Document Type' AND Category_Code = '485'), '2026-10-01', 7000
FROM Pat_Cert_Period pcp INNER JOIN Pat_Admit pa ON pa.Admit_ID = pcp.Admit_ID
WHERE pa.Med_Rec_No = 'DEMO1-01' AND pcp.Start_Date = '2026-10-01'
INSERT INTO Pat_Order_Note (Pat_Order_ID, Box_No, Note, Modified_Date)
SELECT Pat_Order_ID, 11, 'I10       Essential (primary) hypertension', '2026-10-01' FROM Pat_Order WHERE Foreign_ID = 7000
INSERT INTO Pat_Document (Pat_Cert_ID, Received_Date)
SELECT pcp.Pat_Cert_ID, '2026-10-20' FROM Pat_Cert_Period pcp INNER JOIN Pat_Admit pa ON pa.Admit_ID = pcp.Admit_ID
WHERE pa.Med_Rec_No = 'DEMO1-01' AND pcp.Start_Date = '2026-10-01'
GO

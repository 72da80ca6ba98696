-- Tables and columns that the MelraFen service reads and writes. One script serves both the
-- default database (Sys_Company, Sys_Proxy_Queue, Sys_System, Adm_Diagnosis) and each agency
-- database; a database simply leaves unused the tables that belong to the other kind.

CREATE TABLE Adm_Category (
    Category_ID int identity(1,1) primary key,
    Category_Type varchar(30),
    Category_Code varchar(20),
    Description varchar(50),
    Is_Active char(1),
    Modified_User varchar(30),
    Modified_Date datetime
)
GO

CREATE TABLE Adm_Diagnosis (
    Diagnosis_ID int identity(1,1) primary key,
    Diagnosis_Code varchar(10),
    Description varchar(100),
    Expire_Date datetime,
    Order_No int,
    Icd_Version int,
    Is_Surgical char(1),
    Clinical_Group varchar(20)
)
GO

-- Entity_ID must stay the first column: the code reads it by position from "select *".
CREATE TABLE Adm_Entity (
    Entity_ID int identity(1,1) primary key,
    Entity_Type varchar(20),
    Entity_Code varchar(12),
    Name_First varchar(20),
    Name_Middle varchar(20),
    Name_Last varchar(25),
    Name_Prefix varchar(10),
    Name_Suffix varchar(10),
    Name_Full varchar(70),
    Address_1 varchar(30),
    Address_2 varchar(30),
    City varchar(30),
    State varchar(2),
    Zip varchar(10),
    Email_Addr varchar(40),
    Contact varchar(30),
    Taxonomy_Code varchar(50),
    Provider_No varchar(20),
    Soc_Sec_No varchar(11),
    Fed_Tax_ID varchar(20),
    Medicare_No varchar(20),
    Medicaid_No varchar(20),
    Entity_Ref_ID int,
    Specialty varchar(30),
    Terminate_Date datetime,
    Modified_User varchar(30),
    Modified_Date datetime,
    Is_Active char(1),
    County_ID int,
    Alias_Name varchar(60),
    Pin_No varchar(12),
    GeoCode varchar(30),
    Foreign_Id int,
    Unit_ID int,
    Sex_ID int
)
GO

CREATE TABLE Adm_License (
    License_ID int identity(1,1) primary key,
    Entity_ID int,
    Cat_Renewal_ID int,
    Start_Date datetime,
    End_Date datetime,
    License_No varchar(30),
    Modified_Date datetime
)
GO

CREATE TABLE Adm_Phone (
    Phone_ID int identity(1,1) primary key,
    Entity_ID int,
    Patient_ID int,
    Type char(1),
    Phone_No varchar(12),
    Modified_Date datetime
)
GO

CREATE TABLE Chg_Detail (
    Patient_ID int,
    Admit_ID int,
    Date_Provided datetime,
    Sched_Status_SVU char(1),
    Is_Billed char(1),
    Is_Payroll_Posted char(1),
    Foreign_Key varchar(50)
)
GO

CREATE TABLE Chg_Master (
    Charge_ID int identity(1,1) primary key,
    Charge_Code varchar(12),
    Description varchar(50),
    Modality_ID int,
    Is_Active char(1),
    Is_Billable char(1),
    Modified_User varchar(30),
    Modified_Date datetime
)
GO

CREATE TABLE Ins_Master (
    Insurance_ID int identity(1,1) primary key,
    Entity_ID int,
    Insurance_Code varchar(12),
    Plan_Code varchar(12),
    Description varchar(30),
    Cat_InsType_ID int,
    Bill_Form varchar(10),
    Cat_InsClass_ID int,
    Provider_No varchar(20),
    Submitter_No varchar(20),
    GL_AR_Account varchar(20),
    GL_Rev_Account varchar(20),
    GL_Disc_Account varchar(20),
    Is_PPS char(1),
    PPS_Type varchar(20),
    Bill_Unit_Types varchar(10),
    Bill_Edit_Types varchar(10),
    Timely_Days int,
    Modified_Date datetime,
    PDGM_Date datetime,
    Is_EVV char(1),
    FinalOnly_Date datetime,
    Is_EVV_Aggregator char(1)
)
GO

CREATE TABLE Pat_Admit (
    Admit_ID int identity(1,1) primary key,
    Patient_ID int,
    Sequence int,
    Med_Rec_No varchar(12),
    Admit_Date datetime,
    Disch_Date datetime,
    Foreign_Id int,
    Create_User varchar(30),
    Create_Date datetime
)
GO

CREATE TABLE Pat_Assessment (
    Patient_ID int,
    Admit_ID int,
    Pat_Cert_ID int,
    Assess_Date datetime,
    Reason_For_Assess int,
    Validation_Status char(1),
    Hipps_Code varchar(5),
    Foreign_ID int
)
GO

CREATE TABLE Pat_Cert_Period (
    Pat_Cert_ID int identity(1,1) primary key,
    Patient_ID int,
    Admit_ID int,
    Start_Date datetime,
    End_Date datetime,
    Initial_Bill_Date datetime,
    Final_Bill_Date datetime,
    Final_Bill_Date_P2 datetime,
    Docs_Rcvd char(1),
    Modified_Date datetime
)
GO

CREATE TABLE Pat_Diagnosis (
    Pat_Diagnosis_ID int identity(1,1) primary key,
    Patient_ID int,
    Admit_ID int,
    Diagnosis_ID int,
    Sequence int
)
GO

CREATE TABLE Pat_Document (
    Pat_Cert_ID int,
    Received_Date datetime
)
GO

CREATE TABLE Pat_Insurance (
    Pat_Insurance_ID int identity(1,1) primary key,
    Patient_ID int,
    Admit_ID int,
    Sequence int,
    Insurance_ID int,
    Start_Date datetime,
    End_Date datetime,
    Guarantor_ID int,
    Group_Code varchar(20),
    Contract_Code varchar(20),
    Claim_No varchar(30),
    Guarantor_Relation varchar(20),
    Copay_Amount decimal(10,2),
    Max_Amount decimal(10,2),
    Modified_Date datetime,
    Foreign_ID int
)
GO

CREATE TABLE Pat_Master (
    Patient_ID int identity(1,1) primary key,
    Patient_Code varchar(12),
    Soc_Sec_No varchar(11),
    Name_First varchar(50),
    Name_Last varchar(50),
    Name_Full varchar(100),
    Birth_Date datetime,
    Create_User varchar(30),
    Create_Date datetime,
    Foreign_ID int
)
GO

CREATE TABLE Pat_Order (
    Pat_Order_ID int identity(1,1) primary key,
    Patient_ID int,
    Admit_ID int,
    Pat_Cert_ID int,
    Order_Date datetime,
    Ent_Doctor_ID int,
    Is_Printed char(1),
    Is_Signed char(1),
    Is_Held char(1),
    Function_Limits varchar(20),
    Activities_Allowed varchar(20),
    Mental_Status varchar(20),
    Prognosis varchar(20),
    VSOC_Date datetime,
    Cat_DocType_ID int,
    Bil_Master_ID_P2 int,
    Modified_Date datetime,
    Foreign_ID int
)
GO

CREATE TABLE Pat_Order_Note (
    Pat_Order_Note_ID int identity(1,1) primary key,
    Pat_Order_ID int,
    Box_No int,
    Note text,
    Modified_Date datetime
)
GO

CREATE TABLE Sys_Company (
    [DataBase] varchar(128),
    DataSource varchar(128),
    Scope_ID varchar(50),
    CSrv_Beta char(1)
)
GO

CREATE TABLE Sys_ExportLog (
    Message_Type varchar(10),
    Message text,
    XML_Type varchar(20),
    XML text,
    HAS_Code varchar(100),
    UUID varchar(50),
    Foreign_Key varchar(50),
    Process_Date datetime,
    Export_Date datetime DEFAULT (getdate())
)
GO

-- Exactly these four columns, in this order: one insert gives values without a column list.
CREATE TABLE Sys_Log (
    User_Login varchar(30),
    Module_Name varchar(30),
    Action_Performed varchar(255),
    Time_Stamp datetime
)
GO

CREATE TABLE Sys_Proxy_Queue (
    DataBaseName varchar(128),
    DataSource varchar(128),
    ScopeID varchar(50),
    Service varchar(20),
    MessageName varchar(50),
    HasRecordID varchar(20),
    HasTableName char(1)
)
GO

CREATE TABLE Sys_System (
    Description varchar(50),
    Text varchar(255),
    Date datetime,
    Amount decimal(12,2)
)
GO

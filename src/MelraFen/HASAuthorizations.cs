using System;
using System.Collections;
using System.Data.SqlClient;
using Common;

namespace MelraFen
{
    public class HASAuthorizations
    {

        // this variable keeps track of the array we load during the Load method
        public int[] authData;

        public ArrayList exportData;
        public string errMsg;
        // these are variables that keep track of the fields that get exported
        public int iFieldCount = 20;
        // this is the character we use for left padding fields that need to be left padded
        public char padChar = ' ';
        public HASAuthorizations()
        {

            exportData = new ArrayList();
            authData = new int[iFieldCount];

            authData[0] = 12;  // acctnum         
            authData[1] = 12;  // medrecnum 
            authData[2] = 12;  // payorid
            authData[3] = 2;   // status
            authData[4] = 2;   // unitype
            authData[5] = 8;   // expdate
            authData[6] = 8;   // start  
            authData[7] = 30;  // auth
            authData[8] = 60;  // note
            authData[9] = 255; // notes
            authData[10] = 12; // pwdaccount
            authData[11] = 12; // pwdmrn
            authData[12] = 12; // pwdhistory
            authData[13] = 12; //careType
            authData[14] = 12; //chgCode
            authData[15] = 4;  // limit
            authData[16] = 1;  // Hasprovider        
            authData[17] = 1;  // discipline
            authData[18] = 4;  // maxtreatment
            authData[19] = 12; // penaltyhistory
        }
        public void Verify(ZENVORIASystem zenvoriaSystem)
        {
            Utilities util = new Utilities();
            ChargeMaster chgMaster = new ChargeMaster(zenvoriaSystem);
            HasPatient hasPatient = new HasPatient(zenvoriaSystem);

            string[] authRecord = new string[iFieldCount];
            foreach (object record in exportData)
            {
                authRecord = record.ToString().Split('|');

                if (!string.IsNullOrEmpty(authRecord[14]))
                {
                    if (!chgMaster.isChgValid(authRecord[14], true))
                    {
                        errMsg = "Charge Code" + authRecord[14] + " is invalid";
                    }
                }

                if (!string.IsNullOrEmpty(authRecord[13]))
                {
                    if (!zenvoriaSystem.findCareType(authRecord[13]))
                    {
                        errMsg = "Modality/Care-Type was not found on file." + authRecord[13] + " is invalid";
                    }
                }
                if (!hasPatient.validAdmitId(authRecord[0], authRecord[1]))
                {
                    errMsg = "Patient " + authRecord[0] + " or MR# " + authRecord[1] + " is invalid";
                }
            }
        }

    }

}

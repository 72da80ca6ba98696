extern alias prog;
using Xunit;

namespace MelraFen.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Physician()
        {
            using (var db = new TestDb())
            {
                prog::MelraFen.Exportable rec;
                bool ok = db.Import("physicians", "<PHYSICIAN uuid=\"u1\" version=\"release2.0\"><HHSOS_ID>1001</HHSOS_ID><PHYSICIAN_CODE>DR01</PHYSICIAN_CODE><FIRST_NAME>John</FIRST_NAME><LAST_NAME>Smith</LAST_NAME><STATE>NY</STATE><ZIP_CODE>12207</ZIP_CODE></PHYSICIAN>", out rec);
                Assert.True(ok, rec.errorMessage);
                Assert.Equal(1, db.Count("Adm_Entity", "Entity_Type = 'Doctor' and Entity_Code = 'DR01'"));
                Assert.Equal(1, db.Count("Sys_ExportLog", "UUID = 'u1' and Message_Type = 'Success'"));
            }
        }
    }
}

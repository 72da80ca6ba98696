using Common;

namespace MelraFen
{
    /// <summary>
    /// A hospice patient's level of care: checked and recorded as a location of care is.
    /// </summary>
    internal class LevelOfCare : LocationOfCare
    {
        public LevelOfCare()
        {
            codeTag = "LEVEL_CODE";
            categoryType = "Level of Care";
            container = "LEVELOFCARE";
            moduleName = ZENVORIASystemLog.ModuleName.Level;
        }

        protected override void logRecord(Utilities log, string path, string msg)
        {
            log.LogLevel(path, msg);
        }
    }
}

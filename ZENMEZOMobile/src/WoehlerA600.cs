namespace ZENMEZO.Common
{
    using ZENMEZO.Data;
    using ZENMEZO.Mobile;

    /// <summary>
    /// Measurement with the Woehler A600 flue gas analyzer (step action 1102): the reading is
    /// stored as field FeldId of the current order, in MData and ExportData, as ExecControlValue
    /// stores a value.
    /// </summary>
    public class WoehlerA600
    {
        public MAppCommon MAppObject;
        public int FeldId;
        public string KName = "";
        public string KNr = "";
        public string Anlage = "";

        public bool StartA600()
        {
            string Value = new Woehler.A600Analyzer().ReadMeasurement();
            if (Value == null || FeldId <= 0)
                return false;

            SQLServerCE DB1 = MAppObject.DB1;
            string s = Value.SQLHKString();
            string condstr = string.Format(MAppCommon.MDataFmt, MAppObject.Auftrag, FeldId);
            string HK = SysUtils.HKString("1");
            bool Result;
            if (DB1.SQLSelectCount(MAppCommon.MDataTableName, condstr) == 0)
                Result = DB1.SQLInsert(MAppCommon.MDataTableName, MAppCommon.MDataFields, string.Format(MAppCommon.DB1InsertFmt, MAppObject.Auftrag, FeldId, s, HK));
            else
                Result = DB1.SQLUpdate(MAppCommon.MDataTableName, string.Format(MAppCommon.DB1UpdateFmt, s, HK), condstr);
            return Result && MAppObject.InsertExportData(MAppObject.Auftrag, FeldId, Value);
        }
    }
}

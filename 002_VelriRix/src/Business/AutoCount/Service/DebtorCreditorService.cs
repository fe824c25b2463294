using System;
using AutoCount.Authentication;
using VelriRix.Business.Brirador;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.AutoCount.Service
{
    /// <summary>
    /// Saves a customer (debtor) or a supplier (creditor). A new one is filed under a control account of its kind and
    /// takes the next code of that account unless the request names its AccNo; a cancel makes it inactive.
    /// </summary>
    public class DebtorCreditorService<T> where T : class
    {
        private readonly UserSession session;
        private readonly Func<T> create;
        private readonly Func<string, T> retrieve;
        private readonly Action<T> save;
        private readonly string specialType;
        private readonly string party;
        private readonly Func<string, string, string> nextCode;

        public DebtorCreditorService(UserSession session, Func<T> create, Func<string, T> retrieve, Action<T> save, string specialType, string party, Func<string, string, string> nextCode)
        {
            this.session = session;
            this.create = create;
            this.retrieve = retrieve;
            this.save = save;
            this.specialType = specialType;
            this.party = party;
            this.nextCode = nextCode;
        }

        /// <summary>
        /// Refuses a control account that is not of the special type of its kind (SDC for customers, SCC for
        /// suppliers); <paramref name="scalar"/> gives an account's special type.
        /// </summary>
        public static void CheckControlAccount(string accNo, string specialType, string party, Func<string, object> scalar)
        {
            var special = scalar(accNo);
            var type = special == null || special == DBNull.Value ? "" : special.ToString().Trim();
            if (!string.Equals(type, specialType, StringComparison.OrdinalIgnoreCase))
            {
                throw new ConnectorException("validation", "Account " + accNo + " is not a " + party + " control account (special type " + specialType + (type.Length > 0 ? ", not " + type : "") + ") in this account book, so the " + party + " was not saved.", "ControlAccount");
            }
        }

        public object Execute(JObject model, JObject payload)
        {
            var db = session.DBSetting;
            var accNo = PayloadReader.Text(payload, "AccNo");
            var record = accNo == null ? null : retrieve(accNo);
            if (AutoCountManager.IsSet(model, "cancelled"))
            {
                if (record == null) return new { docKey = (string)null, docNo = accNo };
                new DocumentSetValueService(session).setValue(record, new JObject { ["IsActive"] = false });
                save(record);
                return new { docKey = accNo, docNo = accNo };
            }
            var control = PayloadReader.Text(payload, "ControlAccount");
            if (record == null && control == null)
            {
                control = db.ExecuteScalar("SELECT TOP 1 AccNo FROM GLMast WHERE SpecialAccType=? ORDER BY AccNo", specialType) as string;
                if (control == null) throw new ConnectorException("validation", "This account book has no " + party + " control account (special type " + specialType + "), so the " + party + " was not saved.", "ControlAccount");
                payload["ControlAccount"] = control;
            }
            if (control != null) CheckControlAccount(control, specialType, party, x => db.ExecuteScalar("SELECT SpecialAccType FROM GLMast WHERE AccNo=?", x));
            if (record == null)
            {
                record = create();
                if (accNo == null)
                {
                    var name = PayloadReader.Text(payload, "CompanyName");
                    if (name == null) throw PayloadReader.Missing("CompanyName", "(the " + party + "'s name)");
                    accNo = nextCode(control, name);
                    if (string.IsNullOrEmpty(accNo)) throw new ConnectorException("validation", "AutoCount could not make the next " + party + " code under " + control + "; give the " + party + " its AccNo.", "AccNo");
                    payload["AccNo"] = accNo;
                }
            }
            new DocumentSetValueService(session).setValue(record, payload);
            AutoCountManager.NoteDocumentReady();
            save(record);
            return new { docKey = accNo, docNo = accNo };
        }
    }
}

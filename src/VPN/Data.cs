/*
 * Reads loosely typed values out of deserialized JSON dictionaries and formats them for Russian
 * display. The accessors return a fallback, false, null, zero or an empty list when the dictionary
 * is null or the key is missing. The role rules live here too: IsModerator gates login, and
 * CanUser decides which actions a moderator may take on another account.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace SolriRix {
    internal static class Data {
        private static readonly string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
        private static readonly NumberFormatInfo comma = new NumberFormatInfo { NumberDecimalSeparator = "," };
        private static object Value(Dictionary<string, object> d, string key) {
            object v; return d != null && d.TryGetValue(key, out v) ? v : null;
        }
        internal static string S(Dictionary<string, object> d, string key, string fallback) {
            // Invariant culture keeps numbers with a dot, matching what Bytes parses.
            var v = Value(d, key); return v == null ? fallback : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        internal static bool B(Dictionary<string, object> d, string key) { return Value(d, key) as bool? == true; }
        internal static Dictionary<string, object> D(Dictionary<string, object> d, string key) { return Value(d, key) as Dictionary<string, object>; }
        internal static List<Dictionary<string, object>> List(Dictionary<string, object> d, string key) {
            var list = new List<Dictionary<string, object>>();
            var items = Value(d, key) as IEnumerable;
            // Items that are not JSON objects are dropped.
            if (items != null) foreach (var x in items) { var o = x as Dictionary<string, object>; if (o != null) list.Add(o); }
            return list;
        }
        internal static decimal Bytes(Dictionary<string, object> d, string key) {
            // Missing or unparseable values count as 0, and the Float style accepts exponents such
            // as 1.5E3.
            decimal n; return decimal.TryParse(S(d, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n : 0;
        }
        internal static string Size(decimal bytes) {
            int i = 0;
            // The value is divided by 1000 per step, so 1234567 becomes 1.234567 and displays as
            // "1,2 МБ". Division stops at ТБ, so larger values stay in ТБ.
            while (bytes >= 1000 && i < units.Length - 1) { bytes /= 1000; i++; }
            return bytes.ToString("0.#", comma) + " " + units[i];
        }
        internal static string When(Dictionary<string, object> d, string key) {
            DateTimeOffset t;
            // Strings without an offset are read as UTC. The output is shifted to a fixed UTC+3,
            // and an unparseable value shows a dash.
            return DateTimeOffset.TryParse(S(d, key, ""), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out t) ? t.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) + " МСК" : "—";
        }
        /// <summary>
        /// The id is escaped for use inside a URL path.
        /// </summary>
        internal static string Id(Dictionary<string, object> d) { return Uri.EscapeDataString(S(d, "id", "")); }
        internal static string Status(string status) {
            switch (status) {
                case "pending": return "Ждёт одобрения";
                case "approved": return "Открыт";
                case "revoked": return "Приостановлен";
                case "disabled": return "Отключён";
                // Unknown statuses are shown as received.
                default: return status;
            }
        }
        internal static bool IsModerator(Dictionary<string, object> user) {
            string role = S(user, "role", "");
            return (role == "moderator" || role == "owner") && S(user, "status", "") == "approved";
        }
        internal static bool CanUser(Dictionary<string, object> actor, Dictionary<string, object> target, string action) {
            // Rejects non-moderator actors, targets whose role is not user, and actions on
            // oneself. A disabled account accepts no action.
            if (!IsModerator(actor) || S(target, "role", "") != "user" || S(target, "id", "") == S(actor, "id", "")) return false;
            string status = S(target, "status", "");
            if (status == "disabled") return false;
            switch (action) {
                case "approve": return status == "pending" || status == "revoked";
                case "revoke": case "rotate": return status == "approved";
                // Only an owner may disable, and this works from any status other than disabled.
                case "disable": return S(actor, "role", "") == "owner";
                default: return false;
            }
        }
    }
}

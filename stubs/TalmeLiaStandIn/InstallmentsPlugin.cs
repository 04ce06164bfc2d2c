// Stand-in for the installments plug-in API; not the service itself. Its open installments come
// from the seed file installments.json, and it is paid with the gateway stand-in's payments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalmeLia.StandIn
{
    internal sealed class InstallmentsPlugin
    {
        private const string Prefix = "/api/v1/plugin/installments";

        private readonly object _lock = new object();
        private readonly Gateway _gateway;
        private readonly List<Dictionary<string, object>> _installments = new List<Dictionary<string, object>>();

        internal InstallmentsPlugin(Gateway gateway, string seedFile)
        {
            _gateway = gateway;
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(seedFile)))
                foreach (JsonElement el in doc.RootElement.EnumerateArray())
                    _installments.Add(el.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.Number
                        ? (object)p.Value.GetInt64()
                        : p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : (object)(p.Value.ValueKind == JsonValueKind.True)));
        }

        internal void Map(WebApplication app)
        {
            app.MapGet(Prefix + "/open", (HttpContext ctx) =>
            {
                if (StandIn.Bearer(ctx) == null) return Fail(401, "UNAUTHORIZED", "توکن دسترسی ارسال نشده است.");
                string mobile = ctx.Request.Query["mobile"].ToString();
                if (mobile.Length != 11 || !mobile.StartsWith("09", StringComparison.Ordinal) || !mobile.All(char.IsAsciiDigit))
                    return Fail(400, "VALIDATION_ERROR", "شمارهٔ موبایل باید به شکل 09xxxxxxxxx باشد.");
                lock (_lock)
                    return Results.Json(new
                    {
                        success = true,
                        data = _installments.Where(i => (string)i["mobile"] == mobile && (string)i["status"] != "PAID").Select(View).ToList()
                    });
            });
            app.MapPost(Prefix + "/{id}/attach", Attach);
        }

        private async Task<IResult> Attach(HttpContext ctx, long id)
        {
            if (StandIn.Bearer(ctx) == null) return Fail(401, "UNAUTHORIZED", "توکن دسترسی ارسال نشده است.");
            JsonElement b = await StandIn.Json(ctx).ConfigureAwait(false);
            string authority = StandIn.Str(b, "authority");
            long? transactionId = StandIn.Long(b, "transactionId");
            if ((authority == null) == (transactionId == null))
                return Fail(400, "VALIDATION_ERROR", "دقیقاً یکی از transactionId یا authority باید ارسال شود.");
            Payment payment = _gateway.Find(authority, transactionId);
            lock (_lock)
            {
                Dictionary<string, object> inst = _installments.FirstOrDefault(i => (long)i["installmentId"] == id);
                if (inst == null) return Fail(404, "INSTALLMENT_NOT_FOUND", "قسط یافت نشد.");
                if ((string)inst["status"] == "PAID") return Fail(409, "INSTALLMENT_ALREADY_PAID", "این قسط قبلاً پرداخت شده است.");
                if (payment == null || !payment.Paid)
                    return Fail(422, "PAYMENT_NOT_PAID", "پرداخت یافت نشد یا انجام نشده است.");
                if (_installments.Any(i => i.TryGetValue("authority", out object a) && (string)a == payment.Authority))
                    return Fail(409, "PAYMENT_ALREADY_ATTACHED", "این پرداخت قبلاً به قسط دیگری متصل شده است.");
                if (payment.Amount < Payable(inst))
                    return Fail(422, "PAYMENT_AMOUNT_SHORT", "مبلغ پرداخت کمتر از مبلغ قابل پرداخت قسط است.");
                inst["paidAmount"] = inst["amount"];
                if ((bool)inst["collectPenalty"]) inst["penaltyPaid"] = inst["penaltyAmount"];
                inst["status"] = "PAID";
                inst["authority"] = payment.Authority;
                return Results.Json(new { success = true, data = View(inst) });
            }
        }

        private static decimal Money(Dictionary<string, object> inst, string key)
            => inst.TryGetValue(key, out object v) ? decimal.Parse((string)v, CultureInfo.InvariantCulture) : 0m;

        private static decimal PenaltyOutstanding(Dictionary<string, object> inst)
            => Money(inst, "penaltyAmount") - Money(inst, "penaltyPaid");

        /// <summary>What is left of the instalment, plus its penalty when the plan collects it.</summary>
        private static decimal Payable(Dictionary<string, object> inst)
            => Money(inst, "amount") - Money(inst, "paidAmount") + ((bool)inst["collectPenalty"] ? PenaltyOutstanding(inst) : 0m);

        private static Dictionary<string, object> View(Dictionary<string, object> inst)
        {
            var view = new Dictionary<string, object>(inst);
            view.Remove("mobile");
            view.Remove("penaltyPaid");
            view["payableAmount"] = Payable(inst).ToString("0.00", CultureInfo.InvariantCulture);
            view["penaltyOutstanding"] = PenaltyOutstanding(inst).ToString("0.00", CultureInfo.InvariantCulture);
            return view;
        }

        private static IResult Fail(int status, string code, string message)
            => Results.Json(new { success = false, code, message }, statusCode: status);
    }
}

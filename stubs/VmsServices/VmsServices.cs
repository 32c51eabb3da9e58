// Stand-in for the maker's VMS web services, which can't be had: a small working coupon service
// for the kiosk's CouponSvc client (ASMX) and a plain stand-in of the monitoring server for its
// HeartbeatSoapClient (WCF). SOAP 1.1 over HTTP in the namespace http://vms-dev.example/VmsServicesDev/
// at http://localhost:8090/VmsServicesDev/ (CouponSvc.asmx and Heartbeat.asmx; calls are told
// apart by their body element). Files in the data directory:
// - coupons.txt, read at every call, one coupon a line: code id discount percent|amount once|many
//   ('#' starts a comment). MarkCouponUsed appends "used" to the line of a once coupon, which is
//   then unknown to ValidateCoupon and Reserve. Reserve holds a coupon for the machine (serial
//   number) for the minutes asked, until released or used; others are refused meanwhile.
// - beats.txt: each beat is appended as a line: time and the beat's fields (serialNumber=...).
// Usage: mono VmsServices.exe [data directory]   (default: VmsServices in the temp directory)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace VmsServices
{
    class Program
    {
        const string Prefix = "http://localhost:8090/VmsServicesDev/";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Vms = "http://vms-dev.example/VmsServicesDev/";
        static readonly Dictionary<string, Tuple<string, DateTime>> Reservations = new Dictionary<string, Tuple<string, DateTime>>();
        static string _coupons, _beats;

        static void Main(string[] args)
        {
            var dir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "VmsServices");
            Directory.CreateDirectory(dir);
            _coupons = Path.Combine(dir, "coupons.txt");
            _beats = Path.Combine(dir, "beats.txt");
            if (!File.Exists(_coupons))
                File.WriteAllText(_coupons, "# code id discount percent|amount once|many\n");
            var listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Console.WriteLine("Listening at {0}, data in {1}", Prefix, dir);
            while (true)
            {
                var context = listener.GetContext();
                XElement reply;
                try
                {
                    var call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                    Console.WriteLine("{0:s} {1}({2})", DateTime.Now, call.Name.LocalName, string.Join(", ", call.Elements().Select(e => e.Value)));
                    reply = Answer(call);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                    reply = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message));
                }
                var body = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                    new XElement(Soap + "Body", reply)).ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static XElement Answer(XElement call)
        {
            Func<string, string> arg = name => (string)call.Element(Vms + name);
            var op = call.Name.LocalName;
            var response = new XElement(Vms + (op + "Response"));
            switch (op)
            {
                case "ValidateCoupon":
                case "Reserve":
                    var coupon = Usable(arg("couponCode"), arg("serialNumber"));
                    if (coupon == null)
                        break;
                    var result = new XElement(Vms + (op + "Result"), new XElement(Vms + "CouponCode", coupon[0]), new XElement(Vms + "CouponID", coupon[1]),
                        new XElement(Vms + "Discount", coupon[2]), new XElement(Vms + "IsDiscountInPercentage", coupon[3] == "percent"));
                    if (op == "Reserve")
                    {
                        var expires = DateTime.Now.AddMinutes(int.Parse(arg("minutes")));
                        Reservations[coupon[1]] = Tuple.Create(arg("serialNumber"), expires);
                        result.Add(new XElement(Vms + "OneTimeUse", coupon[4] == "once"), new XElement(Vms + "ExpireDate", expires));
                    }
                    response.Add(result);
                    break;
                case "ReleaseCoupon":
                    Reservations.Remove(arg("couponID"));
                    break;
                case "MarkCouponUsed":
                    Reservations.Remove(arg("couponID"));
                    File.WriteAllLines(_coupons, File.ReadAllLines(_coupons).Select(line =>
                    {
                        var f = Fields(line);
                        return f.Length == 5 && f[1] == arg("couponID") && f[4] == "once" ? line + " used" : line;
                    }).ToArray());
                    break;
                case "Beat":
                    File.AppendAllText(_beats, DateTime.Now.ToString("s") + "\t" +
                        string.Join("\t", call.Elements().Select(e => e.Name.LocalName + "=" + e.Value)) + Environment.NewLine);
                    break;
                default:
                    throw new NotSupportedException("Unknown operation " + op);
            }
            return response;
        }

        static string[] Fields(string line)
        {
            return line.StartsWith("#") ? new string[0] : line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>A coupon the machine may use: known, not used, not held by another machine.</summary>
        static string[] Usable(string code, string serial)
        {
            var coupon = File.ReadAllLines(_coupons).Select(Fields).FirstOrDefault(f => f.Length >= 5 && f[0] == code);
            Tuple<string, DateTime> held;
            if (coupon == null || coupon.Length > 5 ||
                Reservations.TryGetValue(coupon[1], out held) && held.Item1 != serial && held.Item2 > DateTime.Now)
                return null;
            return coupon;
        }
    }
}

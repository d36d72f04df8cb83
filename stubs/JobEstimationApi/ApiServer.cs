// Stands in for the Job Estimation API server: every route JobEstimation.ApiClient calls, served on
// HttpListener from data held in memory and seeded from seed.json.
// Auth: a JWT bearer (three dot-separated base64url parts), such as the program's signed-in token, names
// its caller in the payload's claim preferred_username, else upn, else email; its signature is not checked
// (the real server checks it). Any other bearer is taken as the e-mail. No or an unknown user answers 401.
// Permissions: role "Administrator" gives ManageUsers and SetSow; role "Manager" gives SetSow.
// Every list but the templates holds only non-templates; "unmapped" ones are those with no CompanyId.
// Unknown records and routes answer 404, malformed requests 400.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using JobEstimation.ApiClient;
using JobEstimation.Common.Models;
using Newtonsoft.Json;

namespace JobEstimationApi
{
    public class ApiServer
    {
        private class Data
        {
            public List<Company> Companies { get; set; }
            public List<OpportunityModel> Opportunities { get; set; }
            public List<Role> Roles { get; set; }
            public List<User> Users { get; set; }
            public List<string> JobTypes { get; set; }
            public List<Estimate> Estimates { get; set; }
        }

        private readonly Data _d;
        private readonly HttpListener _listener = new HttpListener();
        private int _itemId, _linkId;

        /// <summary>The seed.json that ships beside the server.</summary>
        public static string SeedBeside => Path.Combine(Path.GetDirectoryName(typeof(ApiServer).Assembly.Location), "seed.json");

        public ApiServer(string seedFile)
        {
            _d = JsonConvert.DeserializeObject<Data>(File.ReadAllText(seedFile));
            var items = _d.Estimates.SelectMany(Items).ToList();
            _itemId = items.Select(i => i.Id).DefaultIfEmpty().Max();
            _linkId = items.SelectMany(i => i.VisitLinks).Select(l => l.Id).DefaultIfEmpty().Max();
        }

        public void Start(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            // The program's ApiEndpoint names localhost, so a loopback address answers to both.
            if (prefix.Contains("127.0.0.1"))
                _listener.Prefixes.Add(prefix.Replace("127.0.0.1", "localhost"));
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        // One request at a time, so the data needs no locks. Stop ends the loop; a dropped connection is skipped.
        private void Serve()
        {
            while (_listener.IsListening)
                try { Handle(_listener.GetContext()); }
                catch (Exception) { }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var status = 200;
            object result = null;
            try
            {
                var auth = req.Headers["Authorization"] ?? "";
                var email = CallerEmail(auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "");
                var caller = _d.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
                if (caller == null)
                    status = 401;
                else
                {
                    var body = new StreamReader(req.InputStream).ReadToEnd();
                    var seg = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                    result = Route(req.HttpMethod, seg, req.QueryString, body, caller);
                }
            }
            catch (InvalidOperationException) { status = 404; } // First() found no such record, or no route
            catch (Exception) { status = 400; }
            var bytes = Encoding.UTF8.GetBytes(status == 200 ? JsonConvert.SerializeObject(result) : "");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // A JWT's e-mail claim; a bearer that doesn't decode as one is the e-mail itself.
        private static string CallerEmail(string bearer)
        {
            var parts = bearer.Split('.');
            if (parts.Length != 3)
                return bearer;
            try
            {
                var b64 = parts[1].Replace('-', '+').Replace('_', '/');
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '=')));
                var claims = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                foreach (var claim in new[] { "preferred_username", "upn", "email" })
                    if (claims.TryGetValue(claim, out var value) && value is string email)
                        return email;
                return "";
            }
            catch (Exception) { return bearer; }
        }

        private object Route(string method, string[] s, NameValueCollection q, string body, User caller)
        {
            string At(int i) => i < s.Length ? s[i] : null;
            string res = At(1), p2 = At(2), p3 = At(3), p4 = At(4);
            var live = _d.Estimates.Where(e => !e.IsTemplate);
            if (At(0) == "api")
                switch (method + " " + res)
                {
                    case "GET estimates":
                        switch (p2)
                        {
                            case "count": return live.Count();
                            case "recent": return Page(live, q);
                            case "templates": return Page(_d.Estimates.Where(e => e.IsTemplate), q);
                            case "unmapped": return live.Where(e => e.CompanyId == null).OrderByDescending(e => e.Id).Select(Full).ToList();
                            case "search":
                                string cid = q["companyId"], jobType = q["jobType"], text = q["text"];
                                return Page(live.Where(e =>
                                    (string.IsNullOrEmpty(cid) || e.CompanyId == int.Parse(cid)) &&
                                    (string.IsNullOrEmpty(jobType) || e.JobType == jobType) &&
                                    (string.IsNullOrEmpty(text) || Has(e.ProjectName, text) || Has(e.JobDescription, text))), q);
                            case "customer":
                            case "category":
                                var found = p2 == "customer" ? live.Where(e => e.CompanyId == int.Parse(p3)) : live.Where(e => e.JobType == p3);
                                return p4 == "count" ? found.Count() : Page(found, q);
                            default: return Full(Find(p2));
                        }
                    case "POST estimates":
                        if (p2 == null) return Save(JsonConvert.DeserializeObject<Estimate>(body));
                        var est = Find(p2);
                        if (p3 == "sow") return est.Sow = !est.Sow;
                        if (p3 == "copy") return Copy(est);
                        break;
                    case "GET jobtypes": return _d.JobTypes;
                    case "POST jobtypes":
                        if (!_d.JobTypes.Contains(p2)) _d.JobTypes.Add(p2);
                        return _d.JobTypes;
                    case "DELETE jobtypes":
                        _d.JobTypes.Remove(p2);
                        return _d.JobTypes;
                    case "GET opportunities":
                        var opp = _d.Opportunities.First(o => o.Id == int.Parse(p2));
                        opp.CompanyName = _d.Companies.FirstOrDefault(c => c.Id == opp.CompanyRecId)?.CompanyName;
                        return opp;
                    case "GET companies":
                        return p2 == "having-estimates" ? _d.Companies.Where(c => live.Any(e => e.CompanyId == c.Id)).ToList() : _d.Companies;
                    case "GET roles": return _d.Roles;
                    case "GET users":
                        if (p2 == null) return _d.Users;
                        if (p2 == "permissions")
                        {
                            bool Is(string role) => caller.Roles.Any(r => r.RoleName == role);
                            return new UserPermissions { ManageUsers = Is("Administrator"), SetSow = Is("Administrator") || Is("Manager") };
                        }
                        break;
                    case "POST users":
                        if (p3 != "roles") break;
                        var user = _d.Users.First(u => u.Id == int.Parse(p2));
                        var sent = JsonConvert.DeserializeObject<User>(body);
                        user.Roles = new ObservableCollection<Role>(_d.Roles.Where(r => sent.Roles.Any(x => x.Id == r.Id)));
                        return null;
                }
            throw new InvalidOperationException("No route " + method + " " + string.Join("/", s));
        }

        private static bool Has(string field, string text) =>
            field != null && field.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;

        private static IEnumerable<EstimateItem> Items(Estimate e) =>
            e.JobItems.Cast<EstimateItem>().Concat(e.PreparationItems).Concat(e.DocumentationItems);

        private Estimate Find(string id) => _d.Estimates.First(e => e.Id == int.Parse(id));

        private Estimate Full(Estimate e)
        {
            e.Company = _d.Companies.FirstOrDefault(c => c.Id == e.CompanyId);
            return e;
        }

        private List<SearchResultModel> Page(IEnumerable<Estimate> es, NameValueCollection q) =>
            es.OrderByDescending(e => e.Id)
                .Skip(int.TryParse(q["skip"], out var skip) ? skip : 0)
                .Take(int.TryParse(q["take"], out var take) ? take : int.MaxValue)
                .Select(e => new SearchResultModel
                {
                    Id = e.Id,
                    ProjectName = e.ProjectName,
                    JobType = e.JobType,
                    Sow = e.Sow,
                    CompanyName = _d.Companies.FirstOrDefault(c => c.Id == e.CompanyId)?.CompanyName ?? "",
                    SeApproval = Approver(e, "SE"),
                    SvcApproval = Approver(e, "SVC")
                }).ToList();

        private static string Approver(Estimate e, string stage) =>
            e.Approvals.FirstOrDefault(a => a.StageName == stage)?.User?.DisplayName ?? "";

        // Drops deleted records and links to dropped visits, numbers new records and points each link at its item.
        private int Save(Estimate e)
        {
            e.CompanyId = e.CompanyId ?? e.Company?.Id;
            e.JobItems.RemoveAll(i => i.IsDeleted);
            e.PreparationItems.RemoveAll(i => i.IsDeleted);
            e.DocumentationItems.RemoveAll(i => i.IsDeleted);
            e.SiteVisits.RemoveAll(v => v.IsDeleted);
            foreach (var item in Items(e))
            {
                if (item.Id == 0) item.Id = ++_itemId;
                item.VisitLinks.RemoveAll(l => l.IsDeleted || e.SiteVisits.All(v => v.VisitId != l.NewVisitId));
                foreach (var link in item.VisitLinks)
                {
                    if (link.Id == 0) link.Id = ++_linkId;
                    link.JobItemId = item is JobItem ? item.Id : (int?)null;
                    link.PrepItemId = item is PreparationItem ? item.Id : (int?)null;
                    link.DocItemId = item is DocumentationItem ? item.Id : (int?)null;
                }
            }
            if (e.Id == 0) e.Id = _d.Estimates.Max(x => x.Id) + 1;
            _d.Estimates.RemoveAll(x => x.Id == e.Id);
            _d.Estimates.Add(e);
            return e.Id;
        }

        // A non-template copy without approvals or SOW, with new ids and new visit ids its links follow.
        private int Copy(Estimate source)
        {
            var copy = JsonConvert.DeserializeObject<Estimate>(JsonConvert.SerializeObject(source));
            copy.Id = 0;
            copy.IsTemplate = copy.Sow = false;
            copy.Approvals.Clear();
            var visitIds = copy.SiteVisits.ToDictionary(v => v.VisitId, v => Guid.NewGuid());
            copy.SiteVisits.ForEach(v => v.VisitId = visitIds[v.VisitId]);
            foreach (var item in Items(copy))
            {
                item.Id = 0;
                foreach (var link in item.VisitLinks)
                {
                    link.Id = 0;
                    link.NewVisitId = visitIds.TryGetValue(link.NewVisitId, out var id) ? id : link.NewVisitId;
                }
            }
            return Save(copy);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            new ApiServer(ApiServer.SeedBeside).Start(prefix);
            Console.WriteLine("Job Estimation API stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

/*
 * Self-checks for ReportRecipeGuard, which validates JSON report recipes and then drives the
 * helper types they name through reflection. ReportRecipeGuardChecks repoints the guard's static
 * settings at types in VelriRix.SelfTest. It builds recipes by parsing JSON through
 * ReportDefinition.ParseRecipe and expects Check to return null for a sound recipe, or a message
 * containing a given fragment for a faulty one. Other checks run the full sequence Resolve,
 * CreateHelper, ApplyCriteria, FilterTargets, Inquire and ResultOf, each step taking the previous
 * one's output. Because the guard's settings are shared static state, they are saved first and
 * restored in a finally block.
 */
using VelriRix.Business.AutoCount;
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace VelriRix.Business.Brirador
{
    public static partial class AgentSelfTest
    {
        /// <summary>
        /// Returns three recipes in the same JSON shape. Each has inputs, the expected columns per
        /// table, a helper type name, a create mode ("new" or "Create"), criteria whose
        /// "$fromDate"/"$toDate" tokens stand for the run period, filters mapping a filter property
        /// to an input name, and a result property. The date property names follow each helper, so
        /// ToDate for the stock card and EndDate for the profit margin. creditorAging also names a
        /// separate criteriaType.
        /// </summary>
        private static JObject SampleRecipes()
        {
            return JObject.Parse(@"{
                ""stockCard"": {
                    ""inputs"": [ { ""name"": ""itemCode"", ""required"": false, ""what"": ""item code"" },
                                { ""name"": ""location"", ""required"": false, ""what"": ""location"" } ],
                    ""tables"": { ""Master"": [""Location"", ""ItemCode"", ""Description"", ""UOM"",
                                              ""BatchNo"", ""PastBalance"", ""BalanceQty"", ""OnHandQty"",
                                              ""TotalCost"", ""BalanceCost"", ""AverageBalanceCost"", ""CostingMethodString""],
                                  ""Detail"": [""StockDTLKey"", ""DocDate"", ""DocType"", ""DocNo"", ""ItemCode"", ""Description"",
                                              ""Location"", ""UOM"", ""BatchNo"", ""ProjNo"", ""DeptNo"",
                                              ""Qty"", ""InQty"", ""OutQty"", ""Balance"", ""Cost"", ""TotalCost"", ""BalanceCost"",
                                              ""AverageBalanceCost"", ""RefDocNo"", ""SupplierInvoiceNo""] },
                    ""helper"": ""AutoCount.Stock.StockCard.StockCardFormHelper"",
                    ""create"": ""new"",
                    ""criteria"": { ""FromDate"": ""$fromDate"", ""ToDate"": ""$toDate"",
                                   ""ActiveItem"": true, ""InactiveItem"": true,
                                   ""IncludeZeroBalance"": true, ""IncludeNonTransactionItem"": false,
                                   ""MergeSameCost"": false },
                    ""filters"": { ""StockItemFilter"": ""itemCode"", ""LocationFilter"": ""location"" },
                    ""result"": ""ResultDataSet""
                },
                ""itemProfitMargin"": {
                    ""inputs"": [ { ""name"": ""itemCode"", ""required"": false, ""what"": ""item code"" } ],
                    ""tables"": { ""new"": [""ItemCode"", ""Description"", ""Desc2"", ""UOM"", ""ItemGroup"", ""ItemType"", ""ItemBrand"", ""ItemCategory"", ""ItemClass"",
                                           ""Qty"", ""LocalSubtotal"", ""LocalTotalCost"", ""LocalProfit"", ""LocalMargin"", ""LocalMarkup""],
                                  ""ItemProfit"": [""DocType"", ""DocNo"", ""DocDate"", ""DebtorCode"", ""DebtorName"", ""DebtorType"", ""AreaCode"", ""SalesAgent"", ""ItemCode"", ""Description"",
                                                  ""UOM"", ""Location"", ""Qty"", ""CurrencyCode"", ""LocalSubtotal"", ""LocalTotalCost"", ""LocalProfit"", ""LocalMargin""] },
                    ""helper"": ""AutoCount.Stock.ItemProfitMargin.ItemProfitMarginFormHelper"",
                    ""create"": ""Create"",
                    ""criteria"": { ""FromDate"": ""$fromDate"", ""EndDate"": ""$toDate"",
                                   ""ActiveItem"": true, ""InactiveItem"": true,
                                   ""StockControl"": true, ""NonStockControl"": true,
                                   ""IsPrintCancelled"": ""UnCancelled"" },
                    ""filters"": { ""ItemFilter"": ""itemCode"" },
                    ""result"": ""dsItemProfitMargin""
                },
                ""creditorAging"": {
                    ""inputs"": [ { ""name"": ""creditorCode"", ""required"": false, ""what"": ""creditor code"" } ],
                    ""tables"": { ""Master"": [""AccNo"", ""CompanyName"", ""Aging0"", ""Aging5AndOver"", ""Balance""],
                                  ""Detail"": [""DocNo"", ""CreditorCode"", ""DueDate"", ""Outstanding""] },
                    ""helper"": ""AutoCount.ARAP.CreditorAging.CreditorAging"",
                    ""create"": ""Create"",
                    ""criteriaType"": ""AutoCount.ARAP.CreditorAging.CreditorAgingCriteria"",
                    ""criteria"": { ""ReportDate"": ""$toDate"", ""IncludeZeroBalance"": false, ""IncludeFutureDoc"": false },
                    ""filters"": { ""CreditorFilter"": ""creditorCode"" },
                    ""result"": ""ResultDataSet""
                }
            }");
        }

        private static void ReportRecipeGuardChecks(Runner r)
        {
            // These five settings are static and shared by every caller of the guard, so the
            // originals are kept here for the finally block to restore.
            var allowed = ReportRecipeGuard.AllowedNamespaces;
            string savedAssembly = ReportRecipeGuard.AllowedAssemblyPrefix;
            string savedSession = ReportRecipeGuard.SessionTypeName;
            string savedFilter = ReportRecipeGuard.FilterTypeName;
            string savedReportFilter = ReportRecipeGuard.ReportFilterTypeName;
            // Points the allowed namespace, assembly, session, filter and report-filter types at
            // VelriRix.SelfTest, so the helpers named below pass the guard's type checks.
            ReportRecipeGuard.ReportFilterTypeName = typeof(VelriRix.SelfTest.FakeReportFilter).FullName;
            ReportRecipeGuard.AllowedNamespaces = new string[] { "VelriRix.SelfTest." };
            ReportRecipeGuard.AllowedAssemblyPrefix = typeof(VelriRix.SelfTest.FakeUserSession).Assembly.GetName().Name;
            ReportRecipeGuard.SessionTypeName = typeof(VelriRix.SelfTest.FakeUserSession).FullName;
            ReportRecipeGuard.FilterTypeName = typeof(VelriRix.SelfTest.FakeFilter).FullName;
            // Builds a recipe from a base JSON with helper set to VelriRix.SelfTest plus the given
            // name, then applies the optional tweak. When ParseRecipe rejects the JSON, its reason
            // is dropped and null is returned.
            Func<string, Action<JObject>, ReportRecipe> recipeOf = (helper, tweak) =>
            {
                // The base criteria mix two period tokens, a bool, an int, an enum name and plain
                // text, so a single recipe covers each kind of conversion the guard performs.
                JObject json = JObject.Parse(@"{ ""inputs"": [{ ""name"": ""itemCode"", ""required"": false, ""what"": ""item code"" }],
                        ""tables"": { ""T"": [""A""] }, ""helper"": """", ""create"": ""new"",
                        ""criteria"": { ""FromDate"": ""$fromDate"", ""ToDate"": ""$toDate"", ""Active"": true, ""Max"": 5, ""Mode"": ""Two"", ""Label"": ""x"" },
                        ""filters"": { ""ItemFilter"": ""itemCode"" }, ""result"": ""ResultDataSet"" }");
                json["helper"] = "VelriRix.SelfTest." + helper;
                if (tweak != null) tweak(json);
                string why;
                ReportDefinition definition = ReportDefinition.ParseRecipe("fakeReport", json, out why);
                return definition == null ? null : definition.Recipe;
            };
            Func<ReportRecipe, string> check = recipe => ReportRecipeGuard.Check(recipe);
            // Supplies the dates that "$fromDate" and "$toDate" resolve to in ApplyCriteria and
            // Inquire.
            ReportRun run = new ReportRun { FromDate = new DateTime(2026, 1, 1), ToDate = new DateTime(2026, 9, 30) };
            try
            {

                r.Check("recipe guard: a form helper of the allowed shape resolves", delegate()
                    {
                        return check(recipeOf("FakeStockFormHelper", null)) == null;
                    });
                r.Check("recipe guard: it creates the helper, sets criteria by each property's own type, fills the filters, inquires and reads the result", delegate()
                    {
                        // The order matters: Resolve gives the resolved recipe, CreateHelper needs
                        // it plus a session, ApplyCriteria fills the helper's criteria, and
                        // FilterTargets reads filter objects from those criteria.
                        var resolved = ReportRecipeGuard.Resolve(recipeOf("FakeStockFormHelper", null));
                        var helper = (SelfTest.FakeStockFormHelper)ReportRecipeGuard.CreateHelper(resolved, new SelfTest.FakeUserSession());
                        var criteria = (SelfTest.FakeCriteria)ReportRecipeGuard.ApplyCriteria(resolved, helper, run);
                        var filters = ReportRecipeGuard.FilterTargets(resolved, criteria);
                        ReportRecipeGuard.Inquire(resolved, helper, run);
                        // "Two" must come back as the enum member FakeMode.Two and 5 as an int.
                        // The single filter pair must link the criteria's own ItemFilter object to
                        // the input name "itemCode". The helper must have received FromDate then
                        // ToDate.
                        return criteria.FromDate == run.FromDate && criteria.ToDate == run.ToDate && criteria.Active && criteria.Max == 5
                            && criteria.Mode == SelfTest.FakeMode.Two && criteria.Label == "x"
                            && filters.Count == 1 && filters[0].Key == (object)criteria.ItemFilter && filters[0].Value == "itemCode"
                            && helper.Inquired != null && helper.Inquired[0] == run.FromDate && helper.Inquired[1] == run.ToDate
                            && ReportRecipeGuard.ResultOf(resolved, helper) is DataSet;
                    });
                r.Check("recipe guard: Create takes the static factory, and only where there is one", delegate()
                    {
                        // The factory helper accepts "Create". The stock helper has no static
                        // Create, so its message must mention that. The ?? "" turns a null result
                        // into a failed check rather than an exception.
                        return check(recipeOf("FakeFactoryFormHelper", delegate(JObject x) { x["create"] = "Create"; })) == null
                            && (check(recipeOf("FakeStockFormHelper", delegate(JObject x) { x["create"] = "Create"; })) ?? "").Contains("static Create");
                    });
                // Registers a check that passes only when Check returns a message and that message
                // contains the expected fragment. A null result means the recipe was accepted, so
                // the check fails.
                Action<string, string, Action<JObject>, string> refuse = delegate(string name, string helper, Action<JObject> tweak, string expect)
                {
                    r.Check("recipe guard refuses " + name, delegate()
                        {
                            string why = check(recipeOf(helper, tweak));
                            return why != null && why.Contains(expect);
                        });
                };
                refuse("a criteria property the helper's Criteria lacks", "FakeStockFormHelper",
                    delegate(JObject x) { ((JObject)x["criteria"])["Nope"] = true; }, "Criteria.Nope");
                refuse("a read-only criteria property", "FakeStockFormHelper", delegate(JObject x) { ((JObject)x["criteria"])["Fixed"] = 2; }, "Criteria.Fixed");
                // Filters is emptied so that ItemFilter appears only as a criteria value. The
                // guard must still spot that it is a filter property.
                refuse("a filter set as a criteria value", "FakeStockFormHelper",
                    delegate(JObject x) { ((JObject)x["criteria"])["ItemFilter"] = true; x["filters"] = new JObject(); }, "is a filter");
                refuse("a filter that is not a filter property", "FakeStockFormHelper", delegate(JObject x) { ((JObject)x["filters"])["Fixed"] = "itemCode"; }, "is not a filter");
                refuse("a value of the wrong type", "FakeStockFormHelper", delegate(JObject x) { ((JObject)x["criteria"])["Active"] = "yes"; }, "Active");
                refuse("an enum name that does not exist", "FakeStockFormHelper", delegate(JObject x) { ((JObject)x["criteria"])["Mode"] = "Three"; }, "'Three'");
                // A period token is accepted only for a date property. Max is an int, so it is
                // refused.
                refuse("the period set on a property that is not a date", "FakeStockFormHelper", delegate(JObject x) { ((JObject)x["criteria"])["Max"] = "$fromDate"; }, "Max");
                // Since takes a literal bool here and is refused. The next check shows the same
                // property accepting "$fromDate".
                refuse("a literal set on an object property", "FakeStockFormHelper", delegate(JObject x) { ((JObject)x["criteria"])["Since"] = true; }, "Since");
                r.Check("recipe guard: the period goes into a property declared object (the Stock Card's dates are), as a date", delegate()
                    {
                        var resolved = ReportRecipeGuard.Resolve(recipeOf("FakeStockFormHelper", delegate(JObject x) { ((JObject)x["criteria"])["Since"] = "$fromDate"; }));
                        var helper = ReportRecipeGuard.CreateHelper(resolved, new SelfTest.FakeUserSession());
                        var criteria = (SelfTest.FakeCriteria)ReportRecipeGuard.ApplyCriteria(resolved, helper, run);
                        // A period token set on a property declared as object is stored as a
                        // DateTime value, not as the token text.
                        return criteria.Since is DateTime && (DateTime)criteria.Since == run.FromDate;
                    });
                refuse("a helper without Inquire(DateTime, DateTime)", "FakeNoInquireFormHelper", null, "Inquire");
                // Variant in which the criteria are a separate object of criteriaType, created by
                // the guard and passed to Inquire. The tweak runs last, so it can override any of
                // these settings.
                Func<Action<JObject>, ReportRecipe> agingOf = delegate(Action<JObject> tweak)
                {
                    return recipeOf("FakeAging", delegate(JObject x)
                        {
                            x["create"] = "Create";
                            x["criteria"] = new JObject { ["ReportDate"] = "$toDate", ["IncludeZeroBalance"] = false };
                            x["filters"] = new JObject { ["CreditorFilter"] = "itemCode" };
                            x["criteriaType"] = "VelriRix.SelfTest.FakeAgingCriteria";
                            if (tweak != null) tweak(x);
                        });
                };
                r.Check("recipe guard: criteria that are an object passed to Inquire: made, set, filled, passed", delegate()
                    {
                        var resolved = ReportRecipeGuard.Resolve(agingOf(null));
                        var helper = (SelfTest.FakeAging)ReportRecipeGuard.CreateHelper(resolved, new SelfTest.FakeUserSession());
                        var criteria = (SelfTest.FakeAgingCriteria)ReportRecipeGuard.ApplyCriteria(resolved, helper, run);
                        var filters = ReportRecipeGuard.FilterTargets(resolved, criteria);
                        // This Inquire overload takes the criteria object. The check expects it to
                        // be the only argument and the same instance that ApplyCriteria returned.
                        ReportRecipeGuard.Inquire(resolved, helper, criteria, run);
                        return criteria.ReportDate == run.ToDate && !criteria.IncludeZeroBalance
                            && filters.Count == 1 && filters[0].Key == (object)criteria.CreditorFilter
                            && helper.Inquired.Length == 1 && ReferenceEquals(helper.Inquired[0], criteria)
                            && ReportRecipeGuard.ResultOf(resolved, helper) is DataSet;
                    });
                // Variant with empty criteria and filters, so only the tweak's "inquire" list
                // shapes the call. The tweak is invoked without a null check, so a caller must
                // always pass one.
                Func<Action<JObject>, ReportRecipe> plainAgingOf = delegate(Action<JObject> tweak)
                {
                    return recipeOf("FakeAging", delegate(JObject x)
                        {
                            x["create"] = "Create";
                            x["criteria"] = new JObject();
                            x["filters"] = new JObject();
                            tweak(x);
                        });
                };
                r.Check("recipe guard: an as-at date, a flag and a text as Inquire's arguments, in the recipe's order", delegate()
                    {
                        // Each "inquire" entry becomes one positional argument in the order given.
                        // "$toDate" becomes run.ToDate, while true and "note" pass through as a
                        // bool and a string.
                        var resolved = ReportRecipeGuard.Resolve(plainAgingOf(delegate(JObject x) { x["inquire"] = new JArray("$toDate", true, "note"); }));
                        var helper = (SelfTest.FakeAging)ReportRecipeGuard.CreateHelper(resolved, new SelfTest.FakeUserSession());
                        // A null criteria argument is passed because these recipes set no
                        // criteriaType.
                        ReportRecipeGuard.Inquire(resolved, helper, null, run);
                        return helper.Inquired.Length == 3 && (DateTime)helper.Inquired[0] == run.ToDate
                            && (bool)helper.Inquired[1] && (string)helper.Inquired[2] == "note";
                    });
                r.Check("recipe guard: an Inquire with no arguments", delegate()
                    {
                        // An empty list must select a zero-argument Inquire, so the helper records
                        // an empty argument array.
                        var resolved = ReportRecipeGuard.Resolve(plainAgingOf(delegate(JObject x) { x["inquire"] = new JArray(); }));
                        var helper = (SelfTest.FakeAging)ReportRecipeGuard.CreateHelper(resolved, new SelfTest.FakeUserSession());
                        ReportRecipeGuard.Inquire(resolved, helper, null, run);
                        return helper.Inquired.Length == 0;
                    });
                r.Check("recipe guard refuses an Inquire argument list no overload takes (a table the recipe cannot give), or a literal for a date", delegate()
                    {
                        // Both three-entry lists must be refused with the same "Inquire taking 3"
                        // wording. The first is refused even though it starts with period tokens,
                        // and the second because the literal "x" sits where a date is expected.
                        string openEnded = check(plainAgingOf(delegate(JObject x) { x["inquire"] = new JArray("$fromDate", "$toDate", "x"); })) ?? "";
                        string badText = check(plainAgingOf(delegate(JObject x) { x["inquire"] = new JArray("x", true, "note"); })) ?? "";
                        return openEnded.Contains("Inquire taking 3") && badText.Contains("Inquire taking 3");
                    });
                r.Check("recipe guard refuses a criteria type that is not there, or has no parameterless constructor", delegate()
                    {
                        // A criteria type that cannot be found is reported by its short name, and
                        // one without a parameterless constructor is reported as such, since the
                        // guard must be able to construct it.
                        string missing = check(agingOf(delegate(JObject x) { x["criteriaType"] = "VelriRix.SelfTest.FakeMissingCriteria"; })) ?? "";
                        string without = check(agingOf(delegate(JObject x) { x["criteriaType"] = "VelriRix.SelfTest.FakeAgingNoConstructorCriteria"; })) ?? "";
                        return missing.Contains("has no FakeMissingCriteria") && without.Contains("parameterless");
                    });
                r.Check("recipe guard refuses a criteria property the criteria type lacks", delegate()
                    {
                        // With a criteriaType set, criteria properties are looked up on that type
                        // instead of on the helper.
                        string why = check(agingOf(delegate(JObject x) { x["criteria"] = new JObject { ["Nope"] = true }; }));
                        return (why ?? "").Contains("Criteria.Nope");
                    });
                // Name is not a DataSet property, so it cannot serve as the result.
                refuse("a result that is not a DataSet", "FakeStockFormHelper", delegate(JObject x) { x["result"] = "Name"; }, "a DataSet");
                refuse("a helper this AutoCount lacks", "FakeMissingFormHelper", null, "has no FakeMissingFormHelper");
                // A helper type that is not public is refused, and the message contains "may run".
                refuse("a helper that is not public", "FakeHiddenFormHelper", null, "may run");
                // Reflection wraps exceptions thrown by invoked code, so the guard must hand the
                // helper's own InvalidOperationException to the caller. Any other exception type
                // fails the check.
                r.Check("recipe guard: what the helper throws reaches the caller as itself, not reflection's wrapper", delegate()
                    {
                        var resolved = ReportRecipeGuard.Resolve(recipeOf("FakeThrowingFormHelper", null));
                        object helper = ReportRecipeGuard.CreateHelper(resolved, new SelfTest.FakeUserSession());
                        try
                        {
                            ReportRecipeGuard.Inquire(resolved, helper, run);
                            return false;
                        }
                        catch (InvalidOperationException ex) { return ex.Message == "boom"; }
                        catch (Exception) { return false; }
                    });
            }
            finally
            {
                // Restores every setting changed above, whether or not the checks threw, so later
                // users of the guard see the original configuration.
                ReportRecipeGuard.AllowedNamespaces = allowed;
                ReportRecipeGuard.AllowedAssemblyPrefix = savedAssembly;
                ReportRecipeGuard.SessionTypeName = savedSession;
                ReportRecipeGuard.FilterTypeName = savedFilter;
                ReportRecipeGuard.ReportFilterTypeName = savedReportFilter;
            }
        }
    }
}

/*
 * Exposes HTTP endpoints under api/AutoCount that write documents into an accounting database
 * through the AutoCount libraries. Each posting action rereads setup.json from the application
 * base directory and uses only the first entry of its AutoCountServers array. The generic Post
 * passes the raw request JSON and that entry to AutoCountManager. The SalesInvoice and
 * GoodsReceivedNote actions build and log into a UserSession themselves, then hand it to a
 * document-specific manager whose result supplies the new DocNo. Caught failures become 400
 * responses carrying the exception message, and the private setValue copies JSON fields onto an
 * object by reflection.
 */
using AutoCount.Data;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Net.Http;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.IO;
using Quartz.Impl;
using AutoCount.Stock.OpeningStock;
using VelriRix.Properties;
using AutoCount.Invoicing.Sales.Invoice;
using AutoCount.Invoicing.Purchase.PurchaseInvoice;
using VelriRix.Business.AutoCount;
using VelriRix.Business.Brirador;

namespace VelriRix.HttpListeners
{
    /// <summary>
    /// Every route below is relative to this prefix, so Post answers api/AutoCount and
    /// PostSalesInvoice answers api/AutoCount/SalesInvoice.
    /// </summary>
    [RoutePrefix("api/AutoCount")]
    public class AutoCountController : ApiController
    {
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Liveness check at api/AutoCount/Hello: it logs at Debug level and returns 200 with the
        /// text World., touching neither setup.json nor the database.
        /// </summary>
        [Route("Hello")]
        public async Task<object> GetHello()
        {
            logger.Debug("Hello World");
            return Ok("World.");
        }

        /// <summary>
        /// Copies each key of payload onto the public property of domain with the same name,
        /// ignoring case, so a key docno sets DocNo. Only writable string, int, long, bool, decimal
        /// and DateTime properties (and their nullable forms) plus ItemUomEntity are handled; other
        /// types and JSON nulls are skipped. A conversion error propagates to the caller and stops
        /// the copy partway, leaving earlier properties already set.
        /// </summary>
        private void setValue(object domain, JObject payload)
        {
            var props = domain.GetType().GetProperties();
            foreach (var item in payload.Properties())
            {
                try
                {
                    // A linear search runs for every payload key; if two properties differ only by
                    // case, the first one returned by GetProperties wins.
                    var prop = props.FirstOrDefault(x => x.Name.ToLowerInvariant() == item.Name.ToLowerInvariant());
                    if (prop != null && prop.CanWrite && item.Value != null && item.Value.Type != JTokenType.Null)
                    {
                        var typeName = prop.PropertyType.Name;
                        // Nullable<T> reports its name as Nullable`1, so the underlying type's
                        // name is used instead; an int? property then goes through the Int32 case.
                        if (typeName == "Nullable`1")
                            typeName = Nullable.GetUnderlyingType(prop.PropertyType).Name;

                        switch (typeName)
                        {
                            case "String":
                                prop.SetValue(domain, item.Value.Value<string>());
                                break;

                            case "Int32":
                                prop.SetValue(domain, item.Value.Value<int>());
                                break;

                            case "Int64":
                                prop.SetValue(domain, item.Value.Value<long>());
                                break;

                            case "Boolean":
                                prop.SetValue(domain, item.Value.Value<bool>());
                                break;

                            case "Decimal":
                                prop.SetValue(domain, item.Value.Value<decimal>());
                                break;

                            case "DateTime":
                                prop.SetValue(domain, item.Value.Value<DateTime>());
                                break;

                            // The nested object is not assigned as a whole: its fields are copied
                            // recursively onto the existing BaseUomRecord, so this case requires
                            // domain to be an ItemEntity.
                            case "ItemUomEntity":
                                var jObject = item.Value.Value<JObject>();
                                setValue((domain as AutoCount.Stock.Item.ItemEntity).BaseUomRecord, jObject);
                                break;

                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                // Array values are handled after the scalar step, whatever the key's name and
                // whether or not a property matched. For a sales Invoice or a PurchaseInvoice,
                // each element becomes a new detail line filled by a recursive setValue call, so
                // two array keys on one invoice add the lines of both. Arrays on any other type
                // are ignored.
                if (item.Value.Type == JTokenType.Array)
                {
                    var arr = item.Value as JArray;
                    if (arr != null)
                    {
                        if(domain as Invoice != null)
                        {
                            var inv = domain as Invoice;
                            // A positive DocKey is taken as an existing document, so its current
                            // lines are cleared and replaced by the array; with DocKey 0 the lines
                            // are only appended.
                            if (inv.DocKey > 0)
                            {
                                inv.ClearDetails();
                            }
                            foreach (var detailValue in arr)
                            {
                                var detail = inv.AddDetail();
                                setValue(detail, detailValue as JObject);
                            }
                        }
                        else if(domain as PurchaseInvoice != null)
                        {
                            var inv = domain as PurchaseInvoice;
                            if (inv.DocKey > 0)
                            {
                                inv.ClearDetails();
                            }
                            foreach (var detailValue in arr)
                            {
                                var detail = inv.AddDetail();
                                setValue(detail, detailValue as JObject);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generic entry point at api/AutoCount: the whole body, with the first server entry, goes
        /// to AutoCountManager.Execute, and its result is returned as 200.
        /// </summary>
        [Route("")]
        public async Task<object> Post(JObject model)
        {
            logger.Debug("AutoCount Post");
            // setup.json is read and parsed on every request. A missing file, a missing
            // AutoCountServers key or an empty array throws here, outside the try below, so these
            // cases do not produce the BadRequest messages.
            var AutoCountServers = (JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.json")))["AutoCountServers"] as JArray);
            var setup = (JObject)AutoCountServers[0];
            AutoCountManager _manager = new AutoCountManager();
            try
            {
                logger.Debug("process autocount post");
                dynamic res = await _manager.Execute(setup, model);
                return Ok(res);
            }
            catch (AutoCount.AppException ex)
            {
                logger.Error(ex);
                // AutoCount's own AppException is caught first and prefixed with AutoCount Error:.
                // Both handlers append the inner exception's message, which adds empty text when
                // there is none.
                return BadRequest("AutoCount Error: " + ex.Message + " \nInner Error: "+ex.InnerException?.Message);
            }
            catch(Exception ex)
            {
                logger.Error(ex);
                return BadRequest(ex.Message + " \nInner Error: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Creates one sales invoice from the bound SaleInvoiceSource and returns only its DocNo.
        /// </summary>
        [Route("SalesInvoice")]
        public async Task<object> PostSalesInvoice(SaleInvoiceSource model)
        {
            var AutoCountServers = (JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.json")))["AutoCountServers"] as JArray);
            var setup = (JObject)AutoCountServers[0];
            
            // Each of these keys must exist in the server entry; for a missing one the indexer
            // yields null and ToString throws, outside the try.
            var server = setup["server"].ToString();
            var database = setup["database"].ToString();
            var dbUsername = setup["dbUsername"].ToString();
            // Only the two passwords pass through SecretProtector.Reveal; the other fields are
            // used as written in setup.json.
            var dbPassword = SecretProtector.Reveal(setup["dbPassword"].ToString());
            var user = setup["user"].ToString();
            var password = SecretProtector.Reveal(setup["password"].ToString());
            
            // The connection uses DBServerType.SQL2000 with the server, database and SQL
            // credentials above; the application user and password are used afterwards by Login.
            AutoCount.Authentication.UserSession uss = new AutoCount.Authentication.UserSession(new AutoCount.Data.DBSetting(AutoCount.Data.DBServerType.SQL2000, server, dbUsername, dbPassword, database));

            // Login runs before the try, so a failed login is not turned into a BadRequest.
            uss.Login(user, password);
            try
            {
                var manager = new SalesInvoiceManager(uss);
                var ret = manager.Create(model);

                return Ok(new
                {
                    DocNo = ret.DocNo
                });
            }

            catch (AutoCount.AppException ex)
            {
                return BadRequest("AutoCount Error: " + ex.Message);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Same sequence as PostSalesInvoice: read the first server entry, reveal the passwords and
        /// log in. It then hands a GoodsReceivedNoteModel to GoodsReceivedNoteManager and returns
        /// the new DocNo.
        /// </summary>
        [Route("GoodsReceivedNote")]
        public async Task<object> PostGoodsReceivedNote(GoodsReceivedNoteModel model)
        {
            var AutoCountServers = (JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.json")))["AutoCountServers"] as JArray);
            var setup = (JObject)AutoCountServers[0];

            var server = setup["server"].ToString();
            var database = setup["database"].ToString();
            var dbUsername = setup["dbUsername"].ToString();
            var dbPassword = SecretProtector.Reveal(setup["dbPassword"].ToString());
            var user = setup["user"].ToString();
            var password = SecretProtector.Reveal(setup["password"].ToString());

            AutoCount.Authentication.UserSession uss = new AutoCount.Authentication.UserSession(new AutoCount.Data.DBSetting(AutoCount.Data.DBServerType.SQL2000, server, dbUsername, dbPassword, database));

            uss.Login(user, password);
            try
            {
                var manager = new GoodsReceivedNoteManager(uss);
                var ret = manager.Create(model);

                return Ok(new
                {
                    DocNo = ret.DocNo
                });
            }

            catch (AutoCount.AppException ex)
            {
                return BadRequest("AutoCount Error: " + ex.Message);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}

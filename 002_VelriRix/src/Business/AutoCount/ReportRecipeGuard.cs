using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelriRix.Business.Brirador;

namespace VelriRix.Business.AutoCount
{
    // Runs a report recipe on an AutoCount report class found by its name:
    // it checks that the class, its creation, every criteria value, filter,
    // inquire argument and the result fit, then creates, fills, inquires and
    // reads it by reflection. It names no AutoCount type itself.
    public static class ReportRecipeGuard
    {
        public static string[] AllowedNamespaces = { "AutoCount." };
        public static string AllowedAssemblyPrefix = "AutoCount";
        public static string SessionTypeName = "AutoCount.Authentication.UserSession";
        public static string FilterTypeName = "AutoCount.SearchFilter.Filter";
        public static string ReportFilterTypeName = "AutoCount.Report.ReportFilter";

        static readonly Regex TypeName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)+$");

        // What a recipe resolved to on this PC's AutoCount.
        public sealed class Resolved
        {
            internal ReportRecipe Recipe;
            internal Type Helper;
            internal MethodBase Creator;
            internal Type CriteriaType;
            internal PropertyInfo HelperCriteria;
            internal List<KeyValuePair<PropertyInfo, JToken>> Values = new List<KeyValuePair<PropertyInfo, JToken>>();
            internal List<KeyValuePair<PropertyInfo, string>> Filters = new List<KeyValuePair<PropertyInfo, string>>();
            internal MethodInfo InquireMethod;
            internal PropertyInfo Result;
        }

        // A report class of an allowed namespace, and not a document's Command.
        public static bool IsAllowedTypeName(string name)
        {
            return name != null && name.Length <= 200 && TypeName.IsMatch(name) && !name.EndsWith("Command", StringComparison.Ordinal)
                && AllowedNamespaces.Any(x => name.StartsWith(x, StringComparison.Ordinal));
        }

        public static bool IsAllowedCriteriaTypeName(string name)
        {
            return IsAllowedTypeName(name) && name.EndsWith("Criteria", StringComparison.Ordinal);
        }

        // Null when the recipe runs on this PC's AutoCount, else why not.
        public static string Check(ReportRecipe recipe)
        {
            try
            {
                Resolve(recipe);
                return null;
            }
            catch (ConnectorException ex) { return ex.Message; }
        }

        public static Resolved Resolve(ReportRecipe recipe)
        {
            if (recipe == null) { throw Refuse("the report has no recipe"); }
            var resolved = new Resolved { Recipe = recipe, Helper = FindAllowed(recipe.Helper, IsAllowedTypeName) };
            string helperName = resolved.Helper.Name;
            if (recipe.Create == "Create")
            {
                resolved.Creator = resolved.Helper.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "Create"
                    && TakesSession(m) && resolved.Helper.IsAssignableFrom(m.ReturnType));
                if (resolved.Creator == null) { throw Refuse(helperName + " has no public static Create(" + ShortName(SessionTypeName) + ")"); }
            }
            else
            {
                resolved.Creator = resolved.Helper.IsAbstract ? null : resolved.Helper.GetConstructors().FirstOrDefault(TakesSession);
                if (resolved.Creator == null) { throw Refuse(helperName + " has no public constructor taking a " + ShortName(SessionTypeName)); }
            }

            Type criteria = null;
            if (recipe.CriteriaType != null)
            {
                criteria = resolved.CriteriaType = FindAllowed(recipe.CriteriaType, IsAllowedCriteriaTypeName);
                if (criteria.IsAbstract || criteria.GetConstructor(Type.EmptyTypes) == null) { throw Refuse(criteria.Name + " has no public parameterless constructor"); }
            }
            else if (recipe.Criteria.Count > 0 || recipe.Filters.Count > 0)
            {
                resolved.HelperCriteria = resolved.Helper.GetProperty("Criteria", BindingFlags.Public | BindingFlags.Instance);
                if (resolved.HelperCriteria == null || !resolved.HelperCriteria.CanRead) { throw Refuse(helperName + " has no Criteria to set"); }
                criteria = resolved.HelperCriteria.PropertyType;
            }
            foreach (KeyValuePair<string, JToken> value in recipe.Criteria)
            {
                PropertyInfo property = CriteriaProperty(criteria, value.Key);
                if (IsFilter(property.PropertyType)) { throw Refuse("Criteria." + value.Key + " is a filter; name it under filters"); }
                if (!property.CanWrite || property.GetSetMethod() == null) { throw Refuse("Criteria." + value.Key + " cannot be set"); }
                object ignored;
                if (!TryValue(value.Value, property.PropertyType, null, null, out ignored))
                {
                    string text = value.Value.Type == JTokenType.String ? (string)value.Value : null;
                    Type plain = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    throw Refuse(plain.IsEnum && text != null && !text.StartsWith("$")
                        ? "Criteria." + value.Key + " has no value '" + text + "'"
                        : "Criteria." + value.Key + " is " + plain.Name + " and cannot take " + value.Value.ToString(Formatting.None));
                }
                resolved.Values.Add(new KeyValuePair<PropertyInfo, JToken>(property, value.Value));
            }
            foreach (KeyValuePair<string, string> filter in recipe.Filters)
            {
                PropertyInfo property = CriteriaProperty(criteria, filter.Key);
                if (!IsFilter(property.PropertyType) || !property.CanRead) { throw Refuse("Criteria." + filter.Key + " is not a filter"); }
                resolved.Filters.Add(new KeyValuePair<PropertyInfo, string>(property, filter.Value));
            }

            object unused;
            resolved.InquireMethod = resolved.Helper.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == "Inquire" && m.GetParameters().Length == recipe.Inquire.Count)
                .FirstOrDefault(m => m.GetParameters().Select((p, i) => TryValue(recipe.Inquire[i], p.ParameterType, null, criteria, out unused)).All(x => x));
            if (resolved.InquireMethod == null)
            {
                throw Refuse(helperName + " has no Inquire taking " + recipe.Inquire.Count.ToString(CultureInfo.InvariantCulture) + " argument(s) like ("
                    + string.Join(", ", recipe.Inquire.Select(x => x.ToString(Formatting.None))) + ")");
            }
            if (recipe.Result != null)
            {
                resolved.Result = resolved.Helper.GetProperty(recipe.Result, BindingFlags.Public | BindingFlags.Instance);
                if (resolved.Result == null || !resolved.Result.CanRead || !typeof(DataSet).IsAssignableFrom(resolved.Result.PropertyType))
                {
                    throw Refuse(helperName + "." + recipe.Result + " is not a DataSet");
                }
            }
            else if (!typeof(DataSet).IsAssignableFrom(resolved.InquireMethod.ReturnType) && !typeof(DataTable).IsAssignableFrom(resolved.InquireMethod.ReturnType))
            {
                throw Refuse(helperName + "'s Inquire gives no DataSet; name the DataSet property as result");
            }
            return resolved;
        }

        public static object CreateHelper(Resolved resolved, object session)
        {
            var constructor = resolved.Creator as ConstructorInfo;
            return Call(() => constructor != null ? constructor.Invoke(new[] { session }) : resolved.Creator.Invoke(null, new[] { session }));
        }

        // Makes or takes the criteria, sets the recipe's values and gives the criteria back.
        public static object ApplyCriteria(Resolved resolved, object helper, ReportRun run)
        {
            object criteria = resolved.CriteriaType != null ? Activator.CreateInstance(resolved.CriteriaType)
                : resolved.HelperCriteria == null ? null : resolved.HelperCriteria.GetValue(helper);
            foreach (KeyValuePair<PropertyInfo, JToken> value in resolved.Values)
            {
                object converted;
                TryValue(value.Value, value.Key.PropertyType, run, null, out converted);
                value.Key.SetValue(criteria, converted);
            }
            return criteria;
        }

        // Each filter object of the criteria with the input that fills it.
        public static List<KeyValuePair<object, string>> FilterTargets(Resolved resolved, object criteria)
        {
            return resolved.Filters.Select(x => new KeyValuePair<object, string>(x.Key.GetValue(criteria), x.Value)).ToList();
        }

        public static object Inquire(Resolved resolved, object helper, ReportRun run)
        {
            return Inquire(resolved, helper, null, run);
        }

        // Calls the inquire with the recipe's arguments; what it throws comes out as itself.
        public static object Inquire(Resolved resolved, object helper, object criteria, ReportRun run)
        {
            ParameterInfo[] parameters = resolved.InquireMethod.GetParameters();
            var arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                TryValue(resolved.Recipe.Inquire[i], parameters[i].ParameterType, run, criteria == null ? null : criteria.GetType(), out arguments[i]);
                if (resolved.Recipe.Inquire[i].Type == JTokenType.String && (string)resolved.Recipe.Inquire[i] == "$criteria") { arguments[i] = criteria; }
            }
            return Call(() => resolved.InquireMethod.Invoke(helper, arguments));
        }

        public static object ResultOf(Resolved resolved, object helper)
        {
            return resolved.Result == null ? null : resolved.Result.GetValue(helper);
        }

        static object Call(Func<object> call)
        {
            try { return call(); }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        static ConnectorException Refuse(string why)
        {
            return new ConnectorException("unavailable", why);
        }

        static string ShortName(string name)
        {
            return name == null ? null : name.Substring(name.LastIndexOf('.') + 1);
        }

        static bool TakesSession(MethodBase method)
        {
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 1 && parameters[0].ParameterType.FullName == SessionTypeName;
        }

        static bool IsFilter(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                if (type.FullName == FilterTypeName || type.FullName == ReportFilterTypeName) { return true; }
            }
            return false;
        }

        static PropertyInfo CriteriaProperty(Type criteria, string name)
        {
            PropertyInfo property = criteria == null ? null : criteria.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null) { throw Refuse("Criteria." + name + " is not a property of " + (criteria == null ? "the report" : criteria.Name)); }
            return property;
        }

        // A public type of the allowed namespaces and assemblies, found by its name.
        static Type FindAllowed(string name, Func<string, bool> allowed)
        {
            if (!allowed(name)) { throw Refuse((name ?? "(none)") + " is not a report class a recipe may run"); }
            Type type = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(x => x.GetName().Name.StartsWith(AllowedAssemblyPrefix, StringComparison.Ordinal)))
            {
                type = type ?? assembly.GetType(name, false);
            }
            // An assembly not loaded yet is named like the namespace, or a parent of it.
            for (string part = name; type == null && part.LastIndexOf('.') > 0;)
            {
                part = part.Substring(0, part.LastIndexOf('.'));
                if (!part.StartsWith(AllowedAssemblyPrefix, StringComparison.Ordinal)) { break; }
                try { type = Assembly.Load(part).GetType(name, false); }
                catch (Exception) { }
            }
            if (type == null) { throw Refuse("AutoCount on this PC has no " + ShortName(name) + " (" + name + ")"); }
            if (!type.IsPublic || type.IsGenericTypeDefinition || !type.Assembly.GetName().Name.StartsWith(AllowedAssemblyPrefix, StringComparison.Ordinal))
            {
                throw Refuse(name + " is not a public report class a recipe may run");
            }
            return type;
        }

        // The value a recipe token gives a property or parameter of the type:
        // the period as a date, "$criteria" as the criteria, a literal of the type's own kind.
        static bool TryValue(JToken token, Type type, ReportRun run, Type criteria, out object value)
        {
            value = null;
            Type plain = Nullable.GetUnderlyingType(type) ?? type;
            string text = token.Type == JTokenType.String ? (string)token : null;
            if (text == "$fromDate" || text == "$toDate")
            {
                value = run == null ? DateTime.MinValue : text == "$fromDate" ? run.FromDate : run.ToDate;
                return plain == typeof(DateTime) || type == typeof(object);
            }
            if (text == "$criteria") { return criteria != null && type.IsAssignableFrom(criteria); }
            try
            {
                switch (token.Type)
                {
                    case JTokenType.Boolean:
                        value = (bool)token;
                        return plain == typeof(bool);
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        bool integral = plain == typeof(int) || plain == typeof(long) || plain == typeof(short) || plain == typeof(byte);
                        if (!(integral && token.Type == JTokenType.Integer || plain == typeof(decimal) || plain == typeof(double) || plain == typeof(float))) { return false; }
                        value = Convert.ChangeType(((JValue)token).Value, plain, CultureInfo.InvariantCulture);
                        return true;
                    case JTokenType.String:
                        if (plain == typeof(string)) { value = text; return true; }
                        if (!plain.IsEnum || !Enum.GetNames(plain).Contains(text)) { return false; }
                        value = Enum.Parse(plain, text);
                        return true;
                }
            }
            catch (OverflowException) { }
            return false;
        }
    }
}

/*
 * Hosts IronPython scripts against one shared, lazily created engine. Each run gets a fresh scope,
 * and every payload entry becomes a script variable. RunScript compiles the source on every call,
 * while Execute caches compiled code keyed by the exact script text. The string fields hold Python
 * preludes with helper functions, but neither run method prepends them. JObjectExtensions exposes
 * Field and GetValue so those preludes can read JSON tokens.
 */
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SOLRILOR.Business.Engine
{
  

    public class SOLRILORPythonUniversalEngine
    {
        /// <summary>
        /// If this is set before the first run, preparePythonEngine keeps it, because it creates an
        /// engine only while this is null.
        /// </summary>
        public ScriptEngine ScriptEngine { get; set; }

        /// <summary>
        /// The debug helper calls scriptDebugService, which the prelude never defines, so a payload
        /// with that key must supply it. group(rows, "A", "B") returns one {Key, List} dict per
        /// distinct A. Each dict then gains 'Group', which holds the same split of its List by B.
        /// </summary>
        [Obsolete]
        public string prefix = @"import clr   
clr.AddReference(""SOLRILOR.Business"") 
clr.AddReference(""Grassland.Cloud"")
clr.AddReference(""Grassland.Foundation"")
clr.AddReference(""Newtonsoft.Json"")
clr.AddReference(""System.Core"")
import System
import sys
from System import *
from Newtonsoft.Json.Linq import *
from Newtonsoft.Json import *
from Grassland.Domain import *
from System.Collections.Generic import List
from SOLRILOR.Business.Domains import *
from SOLRILOR.Business.Services import *
from SOLRILOR.Business.External import *

from SOLRILOR.Business import *
from Grassland.Foundation.DTO import *
from Grassland.Foundation import *
from System.Collections.Generic import *

from SOLRILOR.Business.Engine import JObjectExtensions
clr.ImportExtensions(JObjectExtensions)

from datetime import datetime
from itertools import groupby

def debug(message, payload=None):
    if payload is None:
        payload = message
        message = message.__class__.__name__
    scriptDebugService.Submit(ScriptDebug(Message=message,Payload=payload))

def iif(predicate, trueValue, falseValue):
    if predicate:
        return trueValue
    return falseValue

def summ(exp, list):
    return sum(exp(row) for row in list)

def group(itemList, *fields):
    primerList = groupInternal(itemList, fields[0])
    level = primerList
    for fieldName in fields[1:]:
        nextLevel = []
        for primer in level:
            primer['Group'] = groupInternal(primer['List'], fieldName)
            nextLevel.extend(primer['Group'])
        level = nextLevel
    return primerList
        
def groupInternal(itemList, fieldName):
    listSort = sorted(itemList, key=lambda x: JObjectExtensions.Field(x, fieldName))
    listGroup = [dict(Key=ckey, List=list(cgroup)) for ckey, cgroup in groupby(listSort, lambda x: JObjectExtensions.Field(x, fieldName))]
    return listGroup
";

        /// <summary>
        /// Imports only the CLR bridge and System namespaces and defines no helpers.
        /// </summary>
        public string basicScript = @"import clr
import System
from System import *
from System.Collections.Generic import *
";

        /// <summary>
        /// Compared with prefix, this also imports the System.Linq extensions and adds getValue,
        /// getInt and getNumber. getInt returns 0 when the field is missing or is a JSON Null
        /// token. It unwraps a JValue and also returns 0 for any non-numeric result, so a JValue
        /// holding the string "5" yields 0. getNumber follows the same steps with 0.0 and the CLR
        /// numeric types.
        /// </summary>
        public string prefixScript = @"import clr   
clr.AddReference(""SOLRILOR.Business"") 
clr.AddReference(""Grassland.Cloud"")
clr.AddReference(""Grassland.Foundation"")
clr.AddReference(""Newtonsoft.Json"")
clr.AddReference(""System.Core"")

import System
import sys
from System import *
from Newtonsoft.Json.Linq import *
from Newtonsoft.Json import *
from Grassland.Domain import *
from System.Collections.Generic import List
from SOLRILOR.Business.Domains import *
from SOLRILOR.Business.Services import *
from SOLRILOR.Business.External import *

from SOLRILOR.Business import *
from Grassland.Foundation.DTO import *
from Grassland.Foundation import *
from System.Collections.Generic import *

from SOLRILOR.Business.Engine import JObjectExtensions
clr.ImportExtensions(JObjectExtensions)
clr.ImportExtensions(System.Linq)

from datetime import datetime
from itertools import groupby

def debug(message, payload=None):
    if payload is None:
        payload = message
        message = message.__class__.__name__

    scriptDebugService.Submit(ScriptDebug(Message=message,Payload=payload))

def getValue(value, paths):
    result = value
    for path in paths:
        result = getattr(result, path, None)
        if result is None:
            return result
    return result
    
def getInt(item, field):
    v = getattr(item, field, None)
    result = v if v is not None and (getattr(v, 'Type', None) is None or v.Type.ToString() != 'Null') else 0
    if isinstance(result, JValue):
        result = JObjectExtensions.GetValue(result)

    if isinstance(result, (int, float, Int64)):
        return result
    return 0

def getNumber(item, field):
    v = getattr(item, field, None)
    result = v if v is not None and (getattr(v, 'Type', None) is None or v.Type.ToString() != 'Null') else 0.0
    if isinstance(result, JValue):
        result = JObjectExtensions.GetValue(result)
    
    if isinstance(result, (Int32, Int64, Double, Decimal)):
        return result
    return 0.0

def iif(predicate, trueValue, falseValue):
    if predicate:
        return trueValue
    return falseValue

def summ(exp, list):
    return sum(exp(row) for row in list)

def group(itemList, *fields):
    primerList = groupInternal(itemList, fields[0])
    level = primerList
    for fieldName in fields[1:]:
        nextLevel = []
        for primer in level:
            primer['Group'] = groupInternal(primer['List'], fieldName)
            nextLevel.extend(primer['Group'])
        level = nextLevel
    return primerList
        
def groupInternal(itemList, fieldName):
    listSort = sorted(itemList, key=lambda x: JObjectExtensions.Field(x, fieldName))
    listGroup = [dict(Key=ckey, List=list(cgroup)) for ckey, cgroup in groupby(listSort, lambda x: JObjectExtensions.Field(x, fieldName))]
    return listGroup
";

        /// <summary>
        /// Imports System.Linq extensions, groupby, the AutomationBlocks namespace and Newtonsoft
        /// JSON types, with none of the helper functions.
        /// </summary>
        public string AutomationPrefixScript = @"
import clr 
clr.AddReference(""System.Core"")
import System
clr.ImportExtensions(System.Linq)

from System import *
from itertools import groupby

clr.AddReference(""SOLRILOR.Business"") 
clr.AddReference(""Newtonsoft.Json"") 

from SOLRILOR.Business.AutomationBlocks import *
from Newtonsoft.Json.Linq import *
";

        /// <summary>
        /// Keys are the full script text, so scripts differing by even one space compile and cache
        /// separately. Nothing removes entries.
        /// </summary>
        private ConcurrentDictionary<string, Microsoft.Scripting.Hosting.CompiledCode> compiledCodes = new ConcurrentDictionary<string, Microsoft.Scripting.Hosting.CompiledCode>();

        public SOLRILORPythonUniversalEngine()
        {
        }

        /// <summary>
        /// Returns the script's result converted to T. Nothing is cached here, so repeated calls
        /// recompile the same text.
        /// </summary>
        public T RunScript<T>(string script, Dictionary<string, object> payloads)
        {
            this.preparePythonEngine();
            var source = this.ScriptEngine.CreateScriptSourceFromString(script, Microsoft.Scripting.SourceCodeKind.AutoDetect);
            var compiled = source.Compile();
            var scope = this.ScriptEngine.Runtime.CreateScope();

            foreach (var payload in payloads)
            {
                scope.SetVariable(payload.Key, payload.Value);
            }

            return compiled.Execute<T>(scope);
        }

        /// <summary>
        /// The scope is new on each call, so variables set by one run never reach the next, even
        /// though the compiled code is shared.
        /// </summary>
        public T Execute<T>(string script, Dictionary<string, object> payloads)
        {
            this.preparePythonEngine();

            // Two threads can both miss here and compile the same script. TryAdd keeps the first
            // entry and drops the other.
            if (!compiledCodes.ContainsKey(script))
            {
                var source = this.ScriptEngine.CreateScriptSourceFromString(script, Microsoft.Scripting.SourceCodeKind.AutoDetect);
                var compiled = source.Compile();
                compiledCodes.TryAdd(script, compiled);
            }

            var scope = this.ScriptEngine.Runtime.CreateScope();

            foreach (var payload in payloads)
            {
                scope.SetVariable(payload.Key, payload.Value);
            }

           // The indexer read cannot fail, because the entry was added above or earlier and is
           // never removed.
           return compiledCodes[script].Execute<T>(scope);
        }

        /// <summary>
        /// Returns the JValue's underlying CLR value, such as a long, double or string.
        /// </summary>
        public static object GetValue(JValue value)
        {
            return value.Value;
        }

        private readonly object engineLock = new object();

        private void preparePythonEngine()
        {
            // One engine for every caller: code compiled on it runs only in its own scopes.
            lock (engineLock)
            {
                // The null test sits inside the lock so concurrent first calls create exactly one
                // engine.
                if (this.ScriptEngine == null)
                {
                    this.ScriptEngine = Python.CreateEngine();
                }
            }
        }
    }

    public static class JObjectExtensions
    {
        /// <summary>
        /// Returns the token itself, not its CLR value, so groupInternal sorts and groups by
        /// tokens. The null result applies only to absent fields or tokens of type None. A JSON
        /// null comes back as a JValue of type Null, not as None.
        /// </summary>
        public static object Field(this JObject jsonObject, string fieldName)
        {
            if (jsonObject[fieldName] != null && jsonObject[fieldName].Type != JTokenType.None)
            {
                return jsonObject[fieldName];
            }
            return null;
        }

        /// <summary>
        /// Extension form of GetValue, so prelude code can call it as
        /// JObjectExtensions.GetValue(token).
        /// </summary>
        public static object GetValue(this JValue value)
        {
            return value.Value;
        }
    }
}

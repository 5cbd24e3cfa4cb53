/*
 * Supplies a JavaScriptSerializer type resolver that maps every type id to a string-keyed
 * dictionary and writes an empty id for any type.
 */
using System;
using System.Collections.Generic;
using VelnoNia;
using System.Web.Script.Serialization;

namespace VelnoNia
{
    class JsonObjectTypeResolver : JavaScriptTypeResolver
    {
        public override Type ResolveType(string id)
        {
            return typeof(Dictionary<string, object>);
        }

        public override string ResolveTypeId(Type type)
        {
            return string.Empty;
        }
    }
}

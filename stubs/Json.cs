// Stand-in for the host editor's utility code: reading engine messages, written for this module
// from its calls.
using System;
using System.Collections.Generic;
using Stingray.Options;

namespace Stingray.Json
{
    public static class MessageExtensions
    {
        public static Option<object> TryGetValue(this Dictionary<string, object> message, string key)
        {
            object value;
            return message.TryGetValue(key, out value) ? Option.Some(value) : new Option<object>();
        }

        public static Option<Guid> TryParseGuid(this Dictionary<string, object> message, string key)
        {
            Guid id;
            return Guid.TryParse(message.TryGetValue(key).GetValueOrNull() as string, out id) ? Option.Some(id) : new Option<Guid>();
        }
    }
}

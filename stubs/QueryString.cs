// Stand-in for Microsoft.QueryStringDotNET, which the package registry does not serve: url-encoded name=value pairs joined by '&'.
namespace Microsoft.QueryStringDotNET
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class QueryString
    {
        private readonly List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();

        public QueryString Add(string name, string value)
        {
            this._parameters.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        public override string ToString()
        {
            return string.Join("&", this._parameters.Select(parameter => Uri.EscapeDataString(parameter.Key) + "=" + Uri.EscapeDataString(parameter.Value ?? string.Empty)));
        }
    }
}

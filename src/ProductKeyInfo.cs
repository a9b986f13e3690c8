/*
 * Two property-bag types: ProductKeyInfo holds a list of ProductKeys objects, each carrying one
 * ProductKey string.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace VelreRa
{
    public class ProductKeys
    {
        public string ProductKey { get; set; }
    }

    public class ProductKeyInfo
    {
        public IList<ProductKeys> ProductKeys { get; set; }
    }
}

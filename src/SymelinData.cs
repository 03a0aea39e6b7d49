/*
 * Plain data classes with no behaviour, nested so that SymelinData holds TareData items,
 * TareResponse holds a Tare whose Shipment holds a TareType, and TareSetting pairs a TareType with
 * the product chosen for it in TareSettingsForm.
 */
using System;
using System.Collections.Generic;

namespace iikoConnectorForSymelin
{
    public class SymelinData
    {
        public decimal discount { get; set; } = 0;
        /// <summary>
        /// A public field rather than a property, initialised so a newly created instance has an
        /// empty list instead of null.
        /// </summary>
        public List<TareData> items = new List<TareData>();
    }

    public class TareData
    {
        public string tare_code { get; set; }
        public string coupon_code { get; set; }
        /// <summary>
        /// Nullable so an unset price stays null instead of reading as zero.
        /// </summary>
        public decimal? price { get; set; } = null;
        public Guid productId { get; set; }
    }

    public class InitResponse
    {
        public string token_refresh { get; set; }
        public string token_access { get; set; }
    }

    public class TareTypeResponse
    {
        public List<TareType> tare_types { get; set; }
    }

    public class TareType
    {
        public string code { get; set; }
        public int points { get; set; }
        public string public_name { get; set; }
    }

    public class TareSetting
    {
        public TareType type { get; set; }
        /// <summary>
        /// Guid.Empty means no product is assigned, and TareSettingsForm shows such a setting as
        /// not assigned.
        /// </summary>
        public Guid product_id { get; set; }
    }

    public class TareResponse
    {
        public string status { get; set; }
        public Tare tare { get; set; }
    }

    public class CouponResponse
    {
        public string status { get; set; }
    }

    public class Shipment
    {
        public TareType tare_type { get; set; }
        public string public_name { get; set; }
    }

    public class Tare
    {
        public Shipment shipment { get; set; }
        public string code { get; set; }
        public string qr_code_str { get; set; }
    }
}

/*
 * Nested serializable classes that mirror a payload listing limited shops: an array of entries,
 * each with identifiers, timestamps and an info block.
 */
using UnityEngine;
using System;
using GR;

namespace SRPG
{
        /// <summary>
        /// 限定商店の情報
        /// </summary>
        [Serializable]
        public class JSON_LimitedShopListArray
        {
            [Serializable]
            public class List
            {
                [Serializable]
                public class JSON_LimitedShopListInfo
                {
                    [Serializable]
                    public class JSON_LimitedShopListInfoCost
                    {
                        private int gold;
                    }

                    public string rare;
                    public string title;
                    public string msg;
                    /// <summary>
                    /// Only rare, title and msg are public; cost and gold are private and not
                    /// reachable from outside the class.
                    /// </summary>
                    private JSON_LimitedShopListInfoCost cost;
                    private int gold;
                }

                public int id;
                public string gname;
                public string gtype;
                public long yymmddhhmm;
                public string created_at;
                public string update_at;
                public JSON_LimitedShopListInfo info;

                /// <summary>
                /// start and end are kept as raw long values; nothing here converts them.
                /// </summary>
                public long start;
                public long end;
            }

            public List[] shops;
        };
}

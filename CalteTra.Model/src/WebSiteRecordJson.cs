/*
 * Describes a tree of link categories: the root holds categories directly and also grouped per
 * job, and each category holds its links. Lists are null until assigned, so code reading them has
 * to allow for a missing array.
 */
using System;
using System.Collections.Generic;

namespace CalteTra.Model
{
    public class WebSiteRecordJson
    {
        public List<WebSiteTypeJson> TypeDataArr { get; set; }

        public List<JobTypeDataJson> JobTypeDataArr { get; set; }
    }

    public class JobTypeDataJson
    {
        public string Id { get; set; }

        public string Job { get; set; }

        public List<WebSiteTypeJson> TypeDataArr { get; set; }
    }


    public class WebSiteTypeJson
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string SubTitle { get; set; }

        /// <summary>
        /// A bool here, while WebsiteCategoriesModel carries the same flag as a string.
        /// </summary>
        public bool TopMenu { get; set; }

        public List<WebsiteJson> UrlArr { get; set; }
    }

    public class WebsiteJson
    {
        public string Name { get; set; }

        public string Descr { get; set; }

        public string Url { get; set; }

        public string Icon { get; set; }

        /// <summary>
        /// Held as a string, unlike wl_index, which is an int.
        /// </summary>
        public string Index { get; set; }

        public string CatId { get; set; }

        public string Id { get; set; }
    }
}

namespace CalteTra.Model
{
    /// <summary>
    /// The placeholder in TrackerWebsite.website_url that TrackingRecord Search replaces with the keyword.
    /// </summary>
    public static class TrackingWebSiteConsts
    {
        public const string CompareKw = "SearchKeywords";
    }
}

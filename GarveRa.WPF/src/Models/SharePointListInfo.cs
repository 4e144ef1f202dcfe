using System;

namespace GarveRa.WPF.Models
{
    /// <summary>
    /// Represents a SharePoint list with basic information and metadata.
    /// </summary>
    public class SharePointListInfo
    {
        /// <summary>
        /// Gets or sets the unique identifier of the SharePoint list.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the name of the SharePoint list.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the display name of the SharePoint list.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the description of the SharePoint list.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the web URL of the SharePoint list.
        /// </summary>
        public string WebUrl { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the created date and time of the list.
        /// </summary>
        public DateTime? CreatedDateTime { get; set; }

        /// <summary>
        /// Gets or sets the last modified date and time of the list.
        /// </summary>
        public DateTime? LastModifiedDateTime { get; set; }

        /// <summary>
        /// Gets or sets whether this is a system list.
        /// </summary>
        public bool IsSystem { get; set; }

        /// <summary>
        /// Gets or sets whether this is a hidden list.
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// Gets or sets the number of items in the list (if available).
        /// </summary>
        public int ItemCount { get; set; }

        /// <summary>
        /// Gets or sets the site ID where this list belongs.
        /// </summary>
        public string SiteId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the list template type.
        /// </summary>
        public string ListTemplate { get; set; } = string.Empty;
    }
}

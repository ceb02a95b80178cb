/*
 * Saved RIA path (page, queue type, queue) the browse window reopens at; unset levels stay null.
 */
using PriraTor.Connectors.Norvetra.Library;

namespace PriraTor.Connectors.Norvetra.UI
{
    public class NorvetraRiaBreadcrumbs
    {
        public string PageId { get; set; }
        public ItemMonikerGuid QueueTypeId { get; set; }
        public ItemMonikerGuid QueueId { get; set; }
    }
}

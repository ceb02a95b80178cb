/*
 * Defines the browse object kinds that tag tree items and decide which kinds the browse window
 * lets the user select.
 */
using System.Linq;
using PriraTor.Connectors.Sdk.UI.Shared.Common;

namespace PriraTor.Connectors.Norvetra.UI
{
    public class BrowseTypes : BrowseObjectDefinitions
    {
        public BrowseTypes(params BrowseObjectDefinition[] args) : base(args)
        {
            // An empty argument list means no restriction was given, so every kind is added; new
            // BrowseTypes() holds all five, while new BrowseTypes(QUEUE) holds only QUEUE.
            if (!args.Any())
            {                
                Add(ROOT);                
                Add(DFA_PAGE);
                Add(RIA_PAGE);                
                Add(QUEUE_TYPE);
                Add(QUEUE);
            }
        }

        public static readonly BrowseObjectDefinition ROOT = new("Root");
        public static readonly BrowseObjectDefinition DFA_PAGE = new("DFA Page");
        public static readonly BrowseObjectDefinition RIA_PAGE = new("RIA Page");
        public static readonly BrowseObjectDefinition QUEUE_TYPE = new("Queue Type");
        public static readonly BrowseObjectDefinition QUEUE = new("Queue");
    }
}

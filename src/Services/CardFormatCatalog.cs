/*
 * Maps API card-format identifiers to the names shown to users, held in a single static lookup
 * table.
 */
using System.Collections.Generic;

namespace NorroRex.Services
{
    public static class CardFormatCatalog
    {
        /// <summary>
        /// The default comparer is case-sensitive, so "aadhaar" finds nothing. The initializer
        /// calls Add, so a duplicate key would throw when the class is first used. The field is
        /// read-only, but the dictionary's contents can still be changed at run time.
        /// </summary>
        public static readonly Dictionary<string, string> ApiToDisplayName = new()
        {
            { "Aadhaar", "Aadhaar Card" },
            { "PanNsdl", "PAN Card (NSDL)" },
            { "PanUti", "PAN Card (UTI)" },
            { "VoterId", "Voter ID Card" },
            { "UmidHealthCard", "UMID Health Card" },
            { "Abha", "ABHA Card" },
            { "Apaar", "APAAR Card" },
            { "Epf", "EPF Card" },
            { "EShram", "eSHRAM Card" },
            { "KpkbAssist", "KPKB-Assist ID Card" },
            { "AadhaarFull", "Full Aadhaar Print" },
            { "PmJay", "PM-JAY Card" },
            { "Cghs", "CGHS Health Card" },
            { "EhsHealthCard", "EHS Health Card" },
            { "PassportPhoto", "Passport Size Photo" },
            { "RationCard", "TG Ration Card(Old)" },
            { "ArogyaSreeCard", "Arogya Sree Card" },
            { "RationCardNew", "TG Ration Card(New)" },
            { "Other", "Other Document" },
            { "Mixed", "Multiple Formats" }
        };
    }
}

/*
 * Request model in which model validation requires GroupId and CustomerIdentifier, while
 * CustomerId is optional.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ELLERIXChat.Model
{
    public class FCMetaInfo
    {
        [Required]
        public int GroupId { get; set; }

        [Required]
        public IEnumerable<string> CustomerIdentifier { get; set; }

        public string CustomerId { get; set; }
    }
}

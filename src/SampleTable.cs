/*
 * Shared row shape for the six lookup tables: an Id key and one text value.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DataAccessLayer
{
    public class SampleTable
    {
        [Key]
        public int Id { get; set; }

        public String Name { get; set; }

    }
}

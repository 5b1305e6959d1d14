/*
 * Shared base and utility data classes: audit fields, user info, name-value pairs, system
 * variables, API connection settings, on-time point data, operation firms and filters, and
 * building lists. Actor is the only class with logic. It keeps its two timestamps as raw strings
 * and reformats them on every read, and each class that inherits it gets that behavior.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace FrontendWebApi.Models
{
    public class MyBase
    {

    }

    /// <summary>
    /// Each getter runs Convert.ToDateTime on the stored text and formats the result as yyyy-MM-dd
    /// HH:mm:ss. Reading back therefore returns the normalized form, not the text that was set.
    /// Unset fields read as the minimum DateTime, and text that cannot be parsed throws
    /// FormatException when read.
    /// </summary>
    public class Actor
    {
        public string Created_by { get; set; }
        private string created_at;
        public string Created_at
        {
            get { return Convert.ToDateTime(created_at).ToString("yyyy-MM-dd HH:mm:ss"); }
            set { created_at = value; }
        }
        public string Updated_by { get; set; }

        private string updated_at;
        public string Updated_at
        {
            get { return Convert.ToDateTime(updated_at).ToString("yyyy-MM-dd HH:mm:ss"); }
            set { updated_at = value; }
        }
    }

    public class MyUserInfo
    {
        public string Userinfo_guid { get; set; }

        
        /// <summary>
        /// Status and Layer are bytes and ShowView is a list of strings. This class sets no
        /// defaults, so the list stays null until it is assigned.
        /// </summary>
        public byte Status { get; set; }
        
        public string Full_name { get; set; }
        
        public string Phone { get; set; }
        
        public string Tel { get; set; }
        
        public string Email { get; set; }
        
        public string role_guid { get; set; }
        
        public byte Layer { get; set; }

        public List<string> ShowView { get; set; }
    }

    public class KeyValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Adds an integer id to the name and value pair.
    /// </summary>
    public class KeyValueID: KeyValue
    {
        public int id { get; set; }
    }

    public class Variable : Actor
    {
        /// <summary>
        /// Both ids are nullable, so a variable can exist without an id or a parent.
        /// </summary>
        public int ?id { get; set; }
        public string System_type { get; set; }
        public string System_key { get; set; }
        public string system_value { get; set; }
        public int ? system_parent_id { get; set; }
    }

    /// <summary>
    /// Holds a base address and credentials as plain strings.
    /// </summary>
    public class ObixApiConfig
    {
        public string ApiBase { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class OntimeAlarmRawData
    {
        public string building_guid { get; set; }
        public string main_system_guid { get; set; }
        public string sub_system_guid { get; set; }
        public string floor_guid { get; set; }
        public string device_number { get; set; }
    }

    public class PostOntimeRawData
    {
        public string building_guid { get; set; }
        public string main_system_guid { get; set; }
        public string sub_system_guid { get; set; }
    }

    /// <summary>
    /// One row per point, with device_number on each row. OntimeAggregateRawData groups the same
    /// name, value and is_bool fields under a single device_number as Point entries.
    /// </summary>
    public class OntimeRawData
    {
        public int id { get; set; }
        public string device_number { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public byte is_bool { get; set; }
    }

    public class OntimeAggregateRawData
    {
        public string device_number { get; set; }
        public List<Point> points { get; set; }
    }

    public class Point
    {
        public string name { get; set; }
        public string value { get; set; }
        public byte is_bool { get; set; }
    }

    public class Operation_Firm : Actor
    {
        public int id { get; set; }
        public byte deleted { get; set; }
        public string device_system_category_layer2 { get; set; }
        public string device_system_category_layer3 { get; set; }
        public string name { get; set; }
        public string contact_person { get; set; }
        public string phone { get; set; }
        public string email { get; set; }
        public string tax_id_number { get; set; }
        public string remark { get; set; }
        public string system_key { get; set; }
    }
    public class OperationFindList
    {
        public int id { get; set; }
        public string serial_number { get; set; }
        /// <summary>
        /// The date bounds and work_type are nullable, so each of them can be left unset.
        /// </summary>
        public DateTime? start_created_at { get; set; }
        public DateTime? end_created_at { get; set; }
        public List<string> main_system_tag { get; set; }
        public List<string> sub_system_tag { get; set; }
        public byte? work_type { get; set; }
    }

    public class BuildingList { 
        public string device_area_tag { get; set; }
        public string device_building_tag { get; set; }
        public string device_floor_tag { get; set; }
        public string area_name { get; set; }
        public string building_name { get; set; }
        public string main_system_tag { get; set; }
        public string sub_system_tag { get; set; }
        /// <summary>
        /// Holds both a single sub_system_tag and a list_sub_system_tag list.
        /// </summary>
        public List<string> list_sub_system_tag { get; set; }
    }
}

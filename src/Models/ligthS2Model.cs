/*
 * Request and response shapes for light devices and light schedules. Schedule holds the shared
 * fields. SaveSchedule adds the devicelist strings to store with a schedule, and ScheduleTable
 * adds a devicecount instead of the list.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http.Features;

namespace FrontendWebApi.Models
{
    public class GetDevicePost
    {
        public string building_guid { get; set; }
        public string sub_system_guid { get; set; }
        public string floor_guid { get; set; }
        public string schedule_guid { get; set; }
    }

    public class lightDevice
    {
        public string device_guid { get; set; }
        public string full_name { get; set; }
        public string device_number { get; set; }
        public byte check { get; set; }
    }

    public class Schedule
    {
        public string light_schedule_guid { get; set; }
        public string full_name { get; set; }
        /// <summary>
        /// week, start_time and end_time are strings, while cycle and status are bytes.
        /// </summary>
        public string week { get; set; }
        public byte cycle { get; set; }
        public string floor_guid { get; set; }
        public string start_time { get; set; }
        public string end_time { get; set; }
        public byte status { get; set; }
    }

    public class SaveSchedule : Schedule
    {
        public List<string> devicelist { get; set; }
    }

    public class ScheduleTable : Schedule
    {
        public int devicecount { get; set; }
    }

    public class listfloors
    {
        public List<string> Floors { get; set; }
    }
}

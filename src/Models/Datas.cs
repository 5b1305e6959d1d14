/*
 * Plain data shapes for device coordinates, device item settings, hidden-item filters and export
 * requests, plus one memory stream that can refuse to close. The coordinate classes keep the 3D
 * position as a string and the id as a nullable integer, so a missing id stays null rather than
 * becoming 0. NpoiMemoryStream is the only type here with behavior.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Http;

namespace FrontendWebApi.Models
{
    public class DevForCor
    {
        public string device_guid { get; set; }
        public string device_number { get; set; }
        public string device_floor_tag { get; set; }
        public string device_coordinate_3d { get; set; }
        public Nullable<int> forge_dbid { get; set; }
    }


    public class DevNodeForCor
    {
        public string device_guid { get; set; }
        public int priority { get; set; }
        public string device_node_coordinate_3d { get; set; }
        public Nullable<int> forge_dbid { get; set; }
    }

    public class DeviceItemViewModel
    {
        public int id { get; set; }
        public short deleted { get; set; }
        public string full_name { get; set; }
        public string points { get; set; }
        public string unit { get; set; }
        public short is_show { get; set; }
        public Nullable<short> is_show_riserDiagram { get; set; }
        public short is_controll { get; set; }
        public short is_bool { get; set; }
        public short is_link { get; set; }
        public short is_show_history { get; set; }
        public string device_system_tag { get; set; }
        public string device_name_tag { get; set; }
    }

    /// <summary>
    /// Adds a points string to what FindDevice carries.
    /// </summary>
    public class FindDeviceItem : FindDevice
    {
        public string points { get; set; }
    }

    public class ForgeInvisible
    {
        public string invisible_type { get; set; }
        public string invisible_value { get; set; }
        public string sub_system_tag { get; set; }
    }

    public class export
    {
        public List<int> groupidlist { get; set; }
        public string disaster { get; set; }
    }

    /// <summary>
    /// Because Stream.Dispose calls Close, a writer or using block that disposes this stream leaves
    /// the buffer intact while AllowClose is false. Set AllowClose back to true and then call Close
    /// to release the buffer.
    /// </summary>
    public class NpoiMemoryStream : MemoryStream
    {
        public NpoiMemoryStream()
        {
            // Starts as true, so the stream acts like a normal MemoryStream until a caller opts
            // out.
            AllowClose = true;
        }

        public bool AllowClose { get; set; }

        public override void Close()
        {
            if (AllowClose)
            {
                base.Close();
            }
        }
    }
}

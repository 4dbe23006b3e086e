/*
 * Turns service and channel records into readable text by reflecting over their public properties.
 * The list methods number each item from 1 and put each item's text after a "List n:" prefix. The
 * single-item methods write one "Name=value" line for each property whose value is not null.
 * Values that parse as a double are rounded to two decimals. A null list or item gives the literal
 * text "null".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using VBDCS_Common_Library;

namespace MatrixController.Library.VBDCS
{
    public class ObjectParser
    {
        public static string ParseListServiceInfoList(List<ServiceInfo> serviceList)
        {
            if (serviceList == null)
                return "null";

            StringBuilder parseText = new StringBuilder();
            // Numbering starts at 1. Each item's text spans several lines, so the "List n:" prefix
            // sits only in front of its first property line.
            int line = 1;
            foreach (var serviceInfo in serviceList)
            {
                parseText.AppendLine(string.Format("List {0}: {1}", line, ParseListServiceInfo(serviceInfo)));
                line++;
            }
            return parseText.ToString();
        }

        public static string ParseListServiceInfo(ServiceInfo serviceInfo)
        {
            if (serviceInfo == null)
                return "null";

            StringBuilder parseText = new StringBuilder();
            foreach (var property in serviceInfo.GetType().GetProperties())
            {
                // Properties whose value is null are skipped and produce no line. This differs
                // from a null item, which prints "null".
                if (property.GetValue(serviceInfo, null) != null)
                {
                    var value = property.GetValue(serviceInfo, null).ToString();
                    var result = string.Empty;
                    try
                    {
                        // double.Parse uses the current culture, and any text it cannot read
                        // throws and falls back to the raw text. For example, "3.14159" becomes
                        // "3.14", while "abc" and "True" stay as they are. Math.Round with no mode
                        // rounds midpoints to even, so 0.125 becomes 0.12.
                        double number = double.Parse(value);
                        result = Math.Round(number, 2).ToString();
                    }
                    catch (Exception)
                    {
                        result = value;
                    }

                    parseText.AppendLine(string.Format("{0}={1}", property.Name, result));
                }
            }
            return parseText.ToString();
        }

        public static string ParserDCSChannelInfoList(List<DCSChannelInfo> channelList)
        {
            if (channelList == null)
                return "null";

            StringBuilder parseText = new StringBuilder();
            int line = 1;
            foreach (var channelInfo in channelList)
            {
                parseText.AppendLine(string.Format("List {0}: {1}", line, ParserDCSChannelInfo(channelInfo)));
                line++;
            }
            return parseText.ToString();
        }

        /// <summary>
        /// Same steps as ParseListServiceInfo, applied to a channel record. Every non-null property
        /// becomes one line, and numeric text is rounded to two decimals.
        /// </summary>
        public static string ParserDCSChannelInfo(DCSChannelInfo channelInfo)
        {
            if (channelInfo == null)
                return "null";

            StringBuilder parseText = new StringBuilder();
            foreach (var property in channelInfo.GetType().GetProperties())
            {
                if (property.GetValue(channelInfo, null) != null)
                {
                    var value = property.GetValue(channelInfo, null).ToString();
                    var result = string.Empty;
                    try
                    {
                        double number = double.Parse(value);
                        result = Math.Round(number, 2).ToString();
                    }
                    catch (Exception)
                    {
                        result = value;
                    }

                    parseText.AppendLine(string.Format("{0}={1}", property.Name, result));
                }
            }
            return parseText.ToString();
        }
    }
}

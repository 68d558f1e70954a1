/*
 * Derives names and ids for Azure resources. GetNextVmName turns a pattern ending in # signs into
 * a numbered VM name that is not yet in AzRes.Vms for the subscription. The id helpers pick
 * slash-separated segments by position, and AzVirtualMachineListAsync gathers every page of a VM
 * listing.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// The number of # signs sets the digit count. addNumber skips that many further
        /// candidates, so several new VMs can be named in one go. A name without # is returned
        /// unchanged.
        /// </summary>
        public static string GetNextVmName(string vmName, string subscription, int addNumber)
        {
            // examples:
            // First run: 
            // input: demo# returns: demo01
            // input: demo### returns: demo001
            // If a vm exists with the same name/number try next number on both examples demo02/demo002

            // Second run based on the presence of demo01 demo002 as example:
            // input: demo# returns: demo03
            // input: demo### returns: demo003

            int amountOfNumbers = 0;
            int largestNumber = 0;

            // Cut off the hashtags from the vmName
            while (vmName.EndsWith("#"))
            {
                vmName = vmName.Substring(0, vmName.Length - 1);
                amountOfNumbers++;
            }

            if (amountOfNumbers > 0)
            {
                // Fills the lowest free numbers first, reusing gaps. Example: demo## with demo01
                // and demo03 present and addNumber 1: 02 is free and skipped, 03 is taken, and
                // demo04 is returned. If nothing fits, the prefix comes back without a number.
                if (_NewNamingMode)
                {
                    // Starting at 1, e.g. amountOfNumbers=3 -> up to 999
                    for (int i = 1; i < Math.Pow(10, amountOfNumbers); i++)
                    {
                        string testName = vmName + i.ToString(string.Format("D{0}", amountOfNumbers));
                        if (AzRes.Vms.Any(a => string.Equals(a.Name, testName, StringComparison.CurrentCultureIgnoreCase)
                            && a.Id.ToLower().Contains("/subscriptions/" + subscription)) == false)
                        {
                            if (addNumber < 1)
                            {
                                vmName = testName;
                                break;
                            }
                            addNumber--;
                        }
                    }
                }
                else
                {
                    // Continues after the largest numeric suffix instead, so gaps are not reused.
                    // Example: demo## with demo01 and demo005 present and addNumber 0: 5+1 gives
                    // demo06. D2 pads to two digits but keeps longer numbers, so 100 stays 100.
                    foreach (var vm in AzRes.Vms.Where(a => a.Id.ToLower().Contains("/subscriptions/" + subscription)))
                    {
                        if (vm.Name.ToLower().StartsWith(vmName.ToLower()) && vm.Name.Length > vmName.Length)
                        {
                            string role = vm.Name.Substring(vmName.Length, vm.Name.Length - vmName.Length);
                            int i = 0;
                            if (int.TryParse(role, out i))
                            {
                                if (i > largestNumber)
                                    largestNumber = i;
                            }
                        }
                    }
                    largestNumber++;
                    vmName = vmName + (addNumber + largestNumber).ToString(string.Format("D{0}", amountOfNumbers));
                }
            }
            return vmName;
        }

        /// <summary>
        /// Splitting on '/' leaves an empty segment 0 for the leading slash, so in
        /// "/subscriptions/S/resourceGroups/G" index 2 is S and index 4 is G. Returns null when the
        /// index is out of range or the segment equals the literal compared, ignoring case.
        /// </summary>
        public static string GetPartOfResourceId(string resourceId, int id)
        {
            string[] parts = resourceId.Split('/');
            if (parts.Length > id && parts[id].ToLower() != "xxxxxx")
                return parts[id];
            return null;
        }

        public static string GetSubscriptionFromResourceId(string resourceId)
        {
            string[] parts = resourceId.Split('/');
            if (parts.Length > 4 && parts[2].ToLower() != "xxxxxx")
                return parts[2];
            return null;
        }

        /// <summary>
        /// Example: count 2 on "/subscriptions/S/resourceGroups/G" gives "/subscriptions/S". A
        /// count beyond the segments is not an error: the index exception is swallowed and the
        /// segments read so far are returned.
        /// </summary>
        public static string GetPartsOfResourceId(string resourceId, int count)
        {
            string resourceReturn = "";
            string[] parts = resourceId.TrimStart('/').Split('/');
            try {

                for (int i = 0; i < count; i++)
                {
                    resourceReturn += "/" + parts[i];
                }
            }
            catch (Exception)
            {
            }
            return resourceReturn;
        }

        public static string GetResourceGroupFromResourceId(string resourceId)
        {
            string[] parts = resourceId.Split('/');
            if (parts.Length > 4 && parts[4].ToLower() != "xxxxxx")
                return parts[4].ToUpper();
            return null;
        }

        /// <summary>
        /// The loop ends when GetNextPageAsync gives null. If a later page throws, the error is
        /// logged and the VMs gathered so far are returned instead of failing.
        /// </summary>
        private static async Task<List<IVirtualMachine>> AzVirtualMachineListAsync(Microsoft.Azure.Management.Fluent.Azure azBase)
        {

            List < IVirtualMachine > vms = new List<IVirtualMachine>();
            var property = await azBase.VirtualMachines.ListAsync();
            do
            {
                if (property != null)
                    vms.AddRange(property);

                try
                {
                    property = await property.GetNextPageAsync();
                }
                catch (Exception e)
                {
                    Log.Warning("Got an error message from the Azure API while paging VM data. This is a known bug from the Azure API. Showing all VM received from the API. Message: " + e.Message);
                    property = null;
                 }
            } while (property != null);
            return vms;
        }
    }
}

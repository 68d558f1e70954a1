/*
 * Holds the shared state of the admin tool in one object: the current items of two object models
 * (types under WVD.V2 and under WVD), Azure AD sign-in values, lookup lists and job tracking.
 * Every property is an auto-property, so assigning one raises no change notification by itself.
 * Callers set the properties they need and then call PropertiesChanged, which raises one
 * PropertyChanged event with an empty name; by the INotifyPropertyChanged convention, that tells
 * listeners such as data bindings to re-read every property.
 */
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace WVDAdmin
{
    public class DataContextClass : INotifyPropertyChanged
    {
        /// <summary>
        /// Current items in the V2 object model; each is null until assigned.
        /// </summary>
        public WVD.V2.HostPool              HostPoolV2                      { get; set; }
        public WVD.V2.SessionHost           SessionHostV2                   { get; set; }
        public WVD.V2.UserSession           UserSessionV2                   { get; set; }
        public WVD.V2.AppGroup              AppGroupV2                      { get; set; }
        public WVD.V2.App                   RemoteAppV2                     { get; set; }
        public WVD.V2.Desktop               DesktopV2                       { get; set; }

        public WVD.V2.Workspace             Workspace                       { get; set; }

        /// <summary>
        /// Current items in the WVD object model are held in separate properties from the V2 ones
        /// above, so setting one group leaves the other unchanged.
        /// </summary>
        public WVD.SessionHost              SessionHost                     { get; set; }
        public WVD.HostPool                 HostPool                        { get; set; }
        public WVD.UserSession              UserSession                     { get; set; }
        public WVD.AppGroup                 AppGroup                        { get; set; }
        public WVD.RemoteApp                RemoteApp                       { get; set; }
        public WVD.RemoteDesktop            RemoteDesktop                   { get; set; }
        public WVD.Rollout                  Rollout                         { get; set; }
        public WVD.Capture                  Capture                         { get; set; }
        public WVD.UpdateScaleSet           UpdateScaleSet                  { get; set; }
        public WVD.DeploymentTagsClass      DeploymentTags                  { get; set; }

        public string AuthAzureAdId                                         { get; set; }
        public string AuthAzureAdServicePrincipalId                         { get; set; }
        public string AuthAzureAdServicePrincipalKey                        { get; set; }
        public string AuthAzureAdFriendlyName                               { get; set; }
        public List<Tuple<string,string>> AadTenantList                     { get; set; }

        public List<Tuple<string, int>> Mode                                { get; set; }
        public int ModeSelected                                             { get; set; }

        public List<CustomScript> CustomScripts                             { get; set; }

        public List<Tuple<string,string>> SubscriptionsAndRgList            { get; set; }

        public List<GenericResourceInner> LogAnalyticsWorkspaces            { get; set; }

        public List<ILocation> Locations                                    { get; set; }

        public List<Tuple<string,string>> Wvd2Locations                     { get; set; }

        public int BackGroundProcesses                                      { get; set; }

        public JobHandling Jobs { get; set; }

        #pragma warning disable CS1591
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional call makes this do nothing when no listener is attached.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #pragma warning restore CS1591
        /// <summary>
        /// Setters raise no events, so this must be called after a batch of assignments, not
        /// before, for listeners to see the new values.
        /// </summary>
        public void PropertiesChanged()
        {
            // For example, after HostPoolV2 and SessionHostV2 are set, this one call makes
            // listeners re-read both.
            OnPropertyChanged("");
        }
    }
    
}

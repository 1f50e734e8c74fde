// Stand-in for WMI's System.Management off Windows, where Mono's own assembly throws
// NotImplementedException. It holds only what SetupScript calls, and answers only the
// Win32_UserProfile class: one object per profile listed under
// HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList in Mono's registry, whose "SID" is
// the name of its subkey.
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(String a_className)
        {
            ClassName = a_className;
        }

        public String ClassName { get; private set; }
    }

    public class ManagementObjectSearcher
    {
        private const String kProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        private readonly SelectQuery m_query;

        public ManagementObjectSearcher(SelectQuery a_query)
        {
            m_query = a_query;
        }

        public ManagementObjectCollection Get()
        {
            if (m_query.ClassName != "Win32_UserProfile")
            {
                throw new NotSupportedException("The WMI stand-in answers only Win32_UserProfile, not " + m_query.ClassName);
            }
            List<ManagementObject> profiles = new List<ManagementObject>();
            using (RegistryKey profileList = Registry.LocalMachine.OpenSubKey(kProfileListKey))
            {
                foreach (String sid in profileList != null ? profileList.GetSubKeyNames() : new String[0])
                {
                    // Each object carries only SID, so reading any other property throws
                    // KeyNotFoundException. Real WMI Win32_UserProfile objects also carry
                    // LocalPath, Loaded and other properties.
                    profiles.Add(new ManagementObject(new Dictionary<String, Object> { { "SID", sid } }));
                }
            }
            return new ManagementObjectCollection(profiles);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(List<ManagementObject> a_objects)
        {
            m_objects = a_objects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<String, Object> m_properties;

        internal ManagementObject(Dictionary<String, Object> a_properties)
        {
            m_properties = a_properties;
        }

        public Object this[String a_propertyName]
        {
            get { return m_properties[a_propertyName]; }
        }
    }
}

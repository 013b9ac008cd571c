/*
 * Takes a snapshot of the logical drives once, at construction, and filters that list by drive
 * type. exists_iPod returns the root names of removable drives that contain an iPod_Control
 * folder. Drives attached later are not seen until a new instance is created.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ThrowInPod
{
	class PodSearch
	{
		List<DriveInfo> d_infos;
		
		public PodSearch() {
			d_infos = new List<DriveInfo>();
			foreach (string s in Directory.GetLogicalDrives()) {
				this.d_infos.Add(new DriveInfo(s));
			}
		}
		
		public List<DriveInfo> getRemovables() {
			return d_infos.FindAll(delegate(DriveInfo d) { 
				return ((DriveType.Removable).Equals(d.DriveType)); 
			});
		}
		
		public List<DriveInfo> getHardDisks() {
			return d_infos.FindAll(delegate(DriveInfo d) { 
				return ((DriveType.Fixed).Equals(d.DriveType));
			});
		}
		
		public List<string> exists_iPod() {
			List<string> ds = new List<string>();
			foreach (DriveInfo d in getRemovables()
			         .FindAll(delegate(DriveInfo r) {
								  return Directory.Exists(r.Name + @"\iPod_Control");
			         				}))
			{
				ds.Add(d.Name);
			}
			return ds;
		}
	}
}

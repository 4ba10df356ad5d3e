using System;
using System.Collections.Generic;
using System.Xml;

namespace FenveRen.OutlookConnector
{
	internal class CSyncData
	{
		public string DeviceId;
		public string ServerId;

		public DateTime ServerDate;
		public DateTime DeviceDate;

		public bool bSeenInDevice;
		public bool bSeenInServer;

		public bool bDeleted;
	}

	/// <summary>
	/// keeps local sync cache
	/// </summary>
	internal class CLocalCache
	{
		private bool m_bModified;
		private int m_Index;
		private List<CSyncData> m_SyncTable;

		public CLocalCache()
		{
			m_SyncTable = new List<CSyncData>();
			m_bModified = false;
		}

		public void ResetSeenState()
		{
			for (int i = 0; i < m_SyncTable.Count; i++)
			{
				CSyncData csd = m_SyncTable[i];
				csd.bSeenInDevice = false;
				csd.bSeenInServer = false;
			}
		}

		//-------------------------- private functions
		private void Seen(string DeviceId, string ServerId, bool bDevice, bool bServer)
		{
			bool bFound = false;
			CSyncData csd = null;
			for (int i = 0; i < m_SyncTable.Count; i++)
			{
				csd = m_SyncTable[i];
				if (!string.IsNullOrEmpty(DeviceId) && csd.DeviceId == DeviceId)
				{
					bFound = true;
					break;
				}
				if (!string.IsNullOrEmpty(ServerId) && csd.ServerId == ServerId)
				{
					bFound = true;
					break;
				}
			}
			if (!bFound)
			{
				csd = new CSyncData();
				csd.bSeenInDevice = false;
				csd.bSeenInServer = false;
				csd.bDeleted = false;
				csd.DeviceId = DeviceId;
				csd.ServerId = ServerId;
				m_SyncTable.Add(csd);
			}
			m_bModified = true;
			if (bDevice)
				csd.bSeenInDevice = true;
			if (bServer)
				csd.bSeenInServer = true;
			if (!string.IsNullOrEmpty(DeviceId))
				csd.DeviceId = DeviceId;
			if (!string.IsNullOrEmpty(ServerId))
				csd.ServerId = ServerId;
		}
		public void SeenInDevice(string DeviceId, string ServerId)
		{
			Seen(DeviceId, ServerId, true, false);
		}
		public void SeenInServer(string DeviceId, string ServerId)
		{
			Seen(DeviceId, ServerId, false, true);
		}
		private CSyncData First()
		{
			m_Index = -1;
			return Next();
		}
		private CSyncData Next()
		{
			CSyncData csd = null;
			m_Index++;
			if (m_Index >= 0 && m_Index < m_SyncTable.Count)
				csd = m_SyncTable[m_Index];
			return csd;
		}
		public CSyncData FindByDeviceId(string DeviceId)
		{
			CSyncData Item = null;

			for (int i = 0; i < m_SyncTable.Count; i++)
				if (m_SyncTable[i].DeviceId == DeviceId)
				{
					Item = m_SyncTable[i];
					break;
				}
			return Item;
		}
		public CSyncData FindByServerId(string ServerId)
		{
			CSyncData Item = null;
			CSyncData csd = null;
			for (int i = 0; i < m_SyncTable.Count; i++)
			{
				csd = m_SyncTable[i];
				if (csd.ServerId == ServerId)
				{
					Item = csd;
					break;
				}
			}

			return Item;
		}
		
		private void SetServerTime(string ServerId, DateTime ServerDate)
		{
			for (int i = 0; i < m_SyncTable.Count; i++)
			{
				if (m_SyncTable[i].ServerId == ServerId)
				{
					m_bModified = true;
					m_SyncTable[i].ServerDate = ServerDate;
					return;
				}
			}
		}

		private void SetDeviceTime(string DeviceId, DateTime DeviceDate)
		{
			for (int i = 0; i < m_SyncTable.Count; i++)
			{
				if (m_SyncTable[i].DeviceId == DeviceId)
				{
					m_bModified = true;
					m_SyncTable[i].DeviceDate = DeviceDate;
					return;
				}
			}
		}

		public void LoadCache()
		{
			XmlTextReader reader = null;
			try
			{
				string FileName = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				FileName += "\\ftgoldada.dat";
				reader = new XmlTextReader(FileName);
				reader.XmlResolver = null;
				reader.Read();
				XmlDocument xmldoc = new XmlDocument();
				xmldoc.Load(reader);

				foreach (XmlNode node in xmldoc.ChildNodes)
				{
					if (node.Name == "items")
					{
						foreach (XmlNode item in node.ChildNodes)
						{
							try
							{
								string DeviceId = item["deviceid"].InnerText;
								string ServerId = item["serverid"].InnerText;
								string sDeviceDate = item["devicedate"].InnerText;
								string sServerDate = item["serverdate"].InnerText;

								DeviceId = DeviceId.Trim();
								ServerId = ServerId.Trim();
								sDeviceDate = sDeviceDate.Trim();
								sServerDate = sServerDate.Trim();

								CSyncData csd = new CSyncData();
								csd.DeviceId = DeviceId;
								csd.ServerId = ServerId;
								if (sDeviceDate.Length > 0)
									csd.DeviceDate = DateTime.FromBinary(Convert.ToInt64(sDeviceDate));
								if (sServerDate.Length > 0)
									csd.ServerDate = DateTime.FromBinary(Convert.ToInt64(sServerDate));
								m_SyncTable.Add(csd);
							}
							catch (Exception E)
							{
								System.Diagnostics.Trace.WriteLine("Exception: " + E);
							}
						}
					}
				}
				reader.Close();
			}
			catch
			{
				if (reader != null)
					reader.Close();
			}
			m_bModified = false;
		}

		public void SaveCache()
		{
			if (!m_bModified)
				return;

			string FileName = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FileName += "\\ftgoldada.dat";
			XmlTextWriter writer = new XmlTextWriter(FileName, null);
			writer.WriteStartDocument();
			writer.WriteComment("LanvoLin Data Cache");
			writer.WriteComment("Do not edit this file");

			string SyncData = "Outlook Sync Data\n";

			try
			{
				writer.WriteStartElement("items");

				for (int i = 0; i < m_SyncTable.Count; i++)
				{
					CSyncData csd = m_SyncTable[i];
					try
					{
						if (csd.bSeenInDevice && csd.bSeenInServer)
						{
							writer.WriteStartElement("item");
							writer.WriteElementString("deviceid", csd.DeviceId);
							writer.WriteElementString("serverid", csd.ServerId);
							writer.WriteElementString("devicedate", csd.DeviceDate.ToBinary().ToString());
							writer.WriteElementString("serverdate", csd.ServerDate.ToBinary().ToString());
							writer.WriteEndElement();

							SyncData += csd.DeviceId + "\n";
							SyncData += csd.ServerId + "\n";
							SyncData += csd.DeviceDate.ToBinary() + "\n";
							SyncData += csd.ServerDate.ToBinary() + "\n";
						}
					}
					catch (Exception E)
					{
						System.Diagnostics.Trace.WriteLine("Exception: " + E);
					}
				}
				
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Close();
			}
			catch (Exception E)
			{
				System.Windows.Forms.MessageBox.Show(E.ToString(), "Exception saving data");
			}
			m_bModified = false;
		}

		public void DeleteAll()
		{
			while (m_SyncTable.Count > 0)
				m_SyncTable.RemoveAt(0);

			string FileName = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			FileName += "\\ftgoldada.dat";

			try
			{
				System.IO.File.Delete(FileName);
			}
			catch (Exception E)
			{
				System.Diagnostics.Trace.WriteLine("Exception: " + E);
			}
		}

		//-------------------------- public functions
		public void RemoveDeviceId(string DeviceId)
		{
			for (int i = 0; i < m_SyncTable.Count; i++)
			{
				CSyncData csd = m_SyncTable[i];
				if (csd.DeviceId == DeviceId)
				{
					m_SyncTable.RemoveAt(i);
					m_bModified = true;
					return;
				}
			}
		}

		public void ResetFolderStatus(string ServerId)
		{
			int i = 0;
			ServerId += "/"; // Don't remove the folder itself, just its messages
			while (i < m_SyncTable.Count)
			{
				CSyncData csd = m_SyncTable[i];
				if (csd.ServerId != null && csd.ServerId.StartsWith(ServerId))
				{
					m_SyncTable.RemoveAt(i);
					m_bModified = true;
				}
				else
					i++;
			}
		}

		private void RemoveServerId(string ServerId)
		{
			for (int i = 0; i < m_SyncTable.Count; i++)
			{
				CSyncData csd = m_SyncTable[i];
				if (csd.ServerId == ServerId)
				{
					m_SyncTable.RemoveAt(i);
					m_bModified = true;
					return;
				}
			}
		}
	}
}

/*
 * Copies a MelsatiaAppSettingArgs into a new DataRow of the appsettings table, one column per
 * field. The row is created but not attached to the table, for code that takes IDatabaseObject
 * rows.
 */
using Melsatia.Settings;
using System.Data;
using Melsatia.Database;

namespace Melsatia.Store
{
    class SettingsDataBaseObject: IDatabaseObject
    {

        MelsatiaAppSettingArgs m_objSettings;

        public SettingsDataBaseObject(MelsatiaAppSettingArgs objSettings)
        {
            m_objSettings = objSettings;
        }


        #region IDatabaseObject Members

        public DataRow GetRow()
        {
	        DataTable activeTable = MelsatiaDB.Instance.GetTable(MelsatiaEntity.appsettings);

            DataRow row = activeTable.NewRow();

            row["ProxyHost"] = m_objSettings.ProxyHost;		
            row["ProxyPassword"] = m_objSettings.ProxyPassword;
            row["ProxyUserName"] = m_objSettings.ProxyUserName;

            // A port of -1, the default in MelsatiaAppSettingArgs, means no port was set, so the
            // column keeps its default.
            if( m_objSettings.ProxyPort.ToString() != "-1" )
            {
                row["ProxyPort"] = m_objSettings.ProxyPort.ToString();
            }

            row["NoProxyList"] = m_objSettings.NoProxyList;
	        // LaunchMelsatia and StartMelsatia are written as the strings Yes and No, while the
	        // other flags below go in as bool values, so readers of this row must handle both
	        // forms.
	        row["LaunchMelsatia"] = (m_objSettings.LaunchMelsatia ? "Yes" : "No");
	        row["StartMelsatia"] = (m_objSettings.StartMelsatia ? "Yes" : "No");
	        // Granularities are written as raw ints; UpdateGranularity defaults to 3 * 3600 * 1000
	        // = 10800000 in the args class.
	        row["UpdateGranularity"] = m_objSettings.UpdateGranularity;
	        row["MySitesUpdateGranularity"] = m_objSettings.MySitesUpdateGranularity;	
	        row["ShowPopupForCapturePage"] = m_objSettings.ShowPopupForCapturePage;
	        // DataPath defaults in the args class to a Melsatia folder under the utility data
	        // path.
	        row["DataPath"] = m_objSettings.DataPath;
	        row["ShowMelsatiaAlert"] = m_objSettings.ShowMelsatiaAlert;
            row["LastMessageId"] = m_objSettings.LastMessageId;
            row["ShowMelsatiaContentBrowseFolder"] = m_objSettings.ShowMelsatiaContentBrowseFolder;
            row["ShowMelsatiaBrowserButtonHelp"] = m_objSettings.ShowMelsatiaBrowserButtonHelp;
            row["Language"] = m_objSettings.Language;
            row["LanguageCultureInfo"] = m_objSettings.LanguageCultureInfo;
            row["LanguageDefualtEncoding"] = m_objSettings.LanguageDefualtEncoding;
            // P2PState is stored by its enum name through ToString, not by its numeric value.
            row["P2PState"] = m_objSettings.P2PState.ToString();
            row["ShowManageContentBalloonPopups"] = m_objSettings.ShowManageContentBalloonPopups;
            row["ShowDeviceConnectBalloonPopup"] = m_objSettings.ShowDeviceConnectBalloonPopup;
            row["ShowNewFeaturePopup"] = m_objSettings.ShowNewFeaturePopup;
            row["ShowWelcomePopup"] = m_objSettings.ShowWelcomePopup;
            row["FirefoxExtension"] = m_objSettings.FirefoxExtension;

	        return row;
        }

        #endregion
    }
}

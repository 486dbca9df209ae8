// Stand-in for the maker's Fluentd client. It connects over plain TCP to Host:Port on the first
// send and writes each message as one Fluentd forward-protocol entry (Message mode) in JSON, a
// line each. No queue and no retry. TLS with CertificatePath and HostName is not done by this
// stand-in: both are kept in the config only.
using System;
using System.Buffers;
using System.Net.Sockets;
using System.Text.Json;

using OEICommon;

namespace FluentdNetIO
{
	public class ConnectorConfig
	{
		public string TableTag;
		public string Host;
		public int Port;
		public string HostName;
		public string CertificatePath;
	}

	public class FluentdConnector
	{
		private ConnectorConfig m_config;
		private TcpClient m_client = null;

		public FluentdConnector(ConnectorConfig config)
		{
			m_config = config;
		}

		public void SendMessage(TeleMsg msg)
		{
			if (m_client == null)
			{
				m_client = new TcpClient(m_config.Host, m_config.Port);
			}

			ArrayBufferWriter<byte> buffer = new ArrayBufferWriter<byte>();
			using (Utf8JsonWriter json = new Utf8JsonWriter(buffer))
			{
				json.WriteStartArray();
				json.WriteStringValue(m_config.TableTag);
				json.WriteNumberValue(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
				json.WriteStartObject();
				json.WriteNumber("ID", msg.ID);
				json.WriteNumber("Version", msg.Version);
				json.WriteString("Name", msg.Name);
				foreach (TeleMsg.FIELDstr field in msg.Strs)
				{
					json.WriteString(field.Name, field.Str);
				}
				foreach (TeleMsg.FIELDint field in msg.Ints)
				{
					json.WriteNumber(field.Name, field.Int);
				}
				foreach (TeleMsg.FIELDdbl field in msg.Dbls)
				{
					json.WriteNumber(field.Name, field.Dbl);
				}
				json.WriteEndObject();
				json.WriteEndArray();
			}
			buffer.Write(new byte[] { (byte)'\n' });

			m_client.GetStream().Write(buffer.WrittenSpan);
		}

		public void Shutdown()
		{
			if (m_client != null)
			{
				m_client.Close();
				m_client = null;
			}
		}
	}
}

/*
 * Drives a serial customer display. init sets the port name, baud rate, stop bits and data bits
 * without opening the port, while init2 does the same, opens the port, and reports the outcome as
 * WebResult JSON. displayData maps a mode name to a CDispiayType value, opens the port if it is
 * closed, writes control sequences for that mode and a price, and closes the port again. Each call
 * to displayData therefore reopens the port with the settings from the last init call.
 */
using System;
using System.IO.Ports;
using CMemberCash.Entity;

namespace CMemberCash.Hardware
{
    public class CustomerDisplay
    {
        SerialPort serialPort = new SerialPort();

        public void init(string _spPortName, string _spBaudRate, string _spStopBits, int _spDataBits)
        {
            serialPort.PortName = _spPortName;
            serialPort.BaudRate = Convert.ToInt32(_spBaudRate);
            // The stop bits are parsed from their enum name, such as "One"; an unknown name
            // throws.
            serialPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), _spStopBits);
            serialPort.DataBits = Convert.ToInt32(_spDataBits);
        }
        public string init2(string _spPortName, string _spBaudRate, string _spStopBits, int _spDataBits)
        {
            WebResult res = new WebResult();
            try
            {
                serialPort.PortName = _spPortName;
                serialPort.BaudRate = Convert.ToInt32(_spBaudRate);
                serialPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), _spStopBits);
                serialPort.DataBits = Convert.ToInt32(_spDataBits);
                // Only init2 opens the port here; after init, displayData opens it on first use.
                serialPort.Open();
                res.success = true;
                res.data = "";
            }
            catch (Exception ex)
            {
                res.success = false;
                res.msg = ex.GetAllMessage();
            }
            return res.ToJson();
        }
        public string getComNameList()
        {
            WebResult res = new WebResult();
            try
            {
                string[] ports = SerialPort.GetPortNames();
                res.success = true;
                res.data = ports;
            }
            catch (Exception ex)
            {
                res.success = false;
                res.msg = "获取串口失败：" + ex.Message;
            }
            return res.ToJson();
        }
        public bool IsOpen()
        {
            return serialPort.IsOpen;
        }

        public void Open()
        {
            serialPort.Open();
        }

        public void Close()
        {
            serialPort.Close();
        }

        //显示商品
        public void displayData(string dispiayType, object price)
        {
            try
            {
                CDispiayType type;
                switch (dispiayType)
                {
                    case "Clear":
                        type = CDispiayType.Clear;
                        break;
                    case "Price":
                        type = CDispiayType.Price;
                        break;
                    case "Total":
                        type = CDispiayType.Total;
                        break;
                    case "Recive":
                        type = CDispiayType.Recive;
                        break;
                    case "Change":
                        type = CDispiayType.Change;
                        break;
                    default:
                        type = CDispiayType.Clear;
                        break;
                }

                // The port is opened for this update, because the update always closes it at the
                // end.
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }

                serialPort.BaseStream.Flush();
                // Control characters are written first, then an escape sequence carrying the
                // mode's integer value.
                serialPort.Write(((char)12).ToString());
                serialPort.Write(((char)27).ToString() + 's' + ((int)type).ToString());
                // "F" formats with the culture's default decimal digits, so 3.5 becomes "3.50"
                // where that default is two; Convert.ToDecimal turns a null price into 0, so even
                // Clear writes a price.
                string priceText = string.Format("{0:F}", Convert.ToDecimal(price));
                if (!string.IsNullOrEmpty(priceText))
                {
                    serialPort.Write((char)27 + "Q" + 'A' + priceText + "\r");
                }
                // The port is closed after each update, so each call opens it afresh.
                serialPort.Close();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("错误方法displayData", ex);
                // Released on a failed update too, as after a good one.
                serialPort.Close();
            }

        }
    }
}

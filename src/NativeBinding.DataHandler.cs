using System;
using System.Runtime.InteropServices;


internal delegate void DataHandler(Payload data);

/*
 * Plain data holder for a list of AFEDot_ values and four count fields.
 */
using System;
using System.Collections.Generic;
using BribeDor;
using BribeDor.Public.EvtStruct;
namespace evvoria.Public.SocketEvt
{
  class AFEGetDotsJson_
  {
    public Int32 readcnt;
    public Int32 readedcnt;
    public Int32 totalCnt;
    public Int32 dotCnt;
    public List<AFEDot_> dots;
  }
}

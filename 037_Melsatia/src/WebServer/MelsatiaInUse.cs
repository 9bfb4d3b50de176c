using System;

namespace Melsatia.WebServer
{
    //Delegate
    public delegate void MelsatiaInUse();
}

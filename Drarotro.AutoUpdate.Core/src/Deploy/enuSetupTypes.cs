/*
 * Serializable setup type codes, numbered 0 to 3 in declaration order.
 */
using System;

namespace Drarotro.AutoUpdate.Core.Deploy
{
    [Serializable]
    public enum enuSetupTypes
    {
        Local,
        Rede,
        Unico,
        Desconhecido
    }

}

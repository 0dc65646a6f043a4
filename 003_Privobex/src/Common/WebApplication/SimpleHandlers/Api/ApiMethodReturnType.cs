/*
 * Lists five result shapes as enum members numbered from zero.
 */
using System;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api
{
    enum ApiMethodReturnType
    {
        Void,
        Row,
        Table,
        Set,
        OutParameter
    }
}

using SharedCode;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Threading.Channels;

namespace MinoLin
{
}

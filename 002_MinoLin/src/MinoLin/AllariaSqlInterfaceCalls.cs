using Microsoft.Data.SqlClient;
using SharedCode;

namespace MinoLin
{
}

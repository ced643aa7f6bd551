/*
 * Declares a class whose only member is an empty constructor.
 */
using LanraVia;
using LanraVia.Db;
using Xamarin.Forms;

namespace BraroTec.Db
{
    class Download
    {
        public Download()
        {
        }
    }
}

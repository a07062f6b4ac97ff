/*
 * Exposes, through a static property, the assembly that contains AboutMe.
 */
using System.Reflection;

namespace TELTATRO.Messaging.MTRabbitMQ
{
    public class AboutMe
    {
        public static Assembly Assembly => typeof (AboutMe).GetTypeInfo().Assembly;
    }
}

// Stand-in for the program's hidden string table, which this repository does not hold. Every
// string is empty: no hidden string is decoded or written out here, so every licence token is
// refused and no licence request is sent.
namespace StringTables
{
    public static class StringTable
    {
        public static string GetString48() => "";
        public static string GetString49() => "";
        public static string GetString51() => "";
        public static string GetString157() => "";
        public static string GetString176() => "";
        public static string GetString177() => "";
        public static string GetString211() => "";
        public static string GetString212() => "";
        public static string GetString213() => "";
        public static string GetString214() => "";
        public static string GetString215() => "";
        public static string GetString216() => "";
        public static string GetString217() => "";
        public static string GetString218() => "";
        public static string GetString219() => "";
        public static string GetString220() => "";
        public static string GetString221() => "";
        public static string GetString222() => "";
        public static string GetString223() => "";
        public static string GetString224() => "";
        public static string GetString225() => "";
        public static string GetString226() => "";
        public static string GetString227() => "";
        public static string GetString228() => "";
        public static string GetString229() => "";
        public static string GetString230() => "";
        public static string GetString231() => "";
        public static string GetString232() => "";
        public static string GetString233() => "";
        public static string GetString234() => "";
        public static string GetString235() => "";
        public static string GetString236() => "";
        public static string GetString237() => "";
        public static string GetString238() => "";
        public static string GetString239() => "";
        public static string GetString240() => "";
        public static string GetString241() => "";
        public static string GetString242() => "";
        public static string GetString243() => "";
        public static string GetString244() => "";
        public static string GetString245() => "";
        public static string GetString246() => "";
        public static string GetString247() => "";
        public static string GetString434() => "";
        public static string GetString435() => "";
        public static string GetString436() => "";
        public static string GetString437() => "";
        public static string GetString438() => "";
        public static string GetString439() => "";
        public static string GetString440() => "";
        public static string GetString441() => "";
        public static string GetString442() => "";
        public static string GetString443() => "";
        public static string GetString444() => "";
        public static string GetString445() => "";
        public static string GetString446() => "";
        public static string GetString447() => "";
        public static string GetString448() => "";
        public static string GetString449() => "";
        public static string GetString450() => "";
        public static string GetString451() => "";
    }
}

/* Replacement for Parser.dll, the native XML checker that DALVIRO.exe calls for -c.
   Parser(path) returns 0 for a well-formed XML file, 1 otherwise; built on libxml2. */
#include <libxml/parser.h>

int Parser(char *path)
{
    xmlDocPtr doc = xmlReadFile(path, NULL, XML_PARSE_NOERROR | XML_PARSE_NOWARNING | XML_PARSE_NONET);
    if (doc == NULL)
        return 1;
    xmlFreeDoc(doc);
    return 0;
}

/* Stand-in for the agent's %SVAGENT%\libs\XxHash3.dll (built as an ELF library under that name):
   ComputeXXH3Hash hands on to XXH3_64bits from Debian's libxxhash. */
#include <stdint.h>
#include <xxhash.h>

uint64_t ComputeXXH3Hash(const void *pInputData, uint64_t ulInputSize)
{
    return XXH3_64bits(pInputData, (size_t)ulInputSize);
}

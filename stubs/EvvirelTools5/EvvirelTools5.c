/* Stand-in for EvvirelTools5.dll, the plug-in's native helper: only the functions src calls. */
#include <string.h>
#include <unistd.h>

/* The native view block behind ViewInformation.GetNativeP (laid out the same in the host). */
typedef struct
{
	int count;
	double planes[24];
} ViewBlock;

static int activeView;

/* Called by the host when its active view changes. */
void SetActiveViewNumber(int number)
{
	activeView = number;
}

int GetActiveViewNumber(void)
{
	return activeView;
}

/* Each plane is four doubles: distance, then the normal. */
void ApplyClipPlanes(double *planes, int count, void *vinfo)
{
	ViewBlock *view = vinfo;
	view->count = count;
	memcpy(view->planes, planes, sizeof(double) * 4 * count);
}

/* elementRef is the host's native element block: the UTF-8 path of the element's file. */
int iSPointCloudFileExist(void *elementRef)
{
	return elementRef && access((const char *)elementRef, R_OK) == 0 ? 0 : 1;
}

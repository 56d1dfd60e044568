/* Stand-in for the phone's native message store helper MSGUtil.dll.
   Folder 1 is inbox.txt, folder 2 sentitems.txt, in the working directory; one message a line:
   number TAB name TAB yyyy-mm-dd hh:mm:ss (UTC) TAB read (0 or 1) TAB body, a line break written \n */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* laid out like MessagingResponse.SMSMessage */
typedef struct
{
	uint16_t *sender, *senderName, *subject;
	short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
	int read;
} SMSMessage;

static char *field(char **p, const char *delim)
{
	char *f = strsep(p, delim);
	return f ? f : "";
}

/* UTF-8 to a new UTF-16 string, \n read back as CR LF */
static uint16_t *toUni(const char *s)
{
	uint16_t *r = malloc((strlen(s) * 2 + 1) * 2), *p = r;
	while (*s)
	{
		unsigned c = (unsigned char)*s++;
		if (c == '\\' && *s == 'n')
		{
			*p++ = '\r';
			c = '\n';
			s++;
		}
		else if (c >= 0xF0)
		{
			c = (c & 7) << 18 | (s[0] & 0x3F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F);
			s += 3;
		}
		else if (c >= 0xE0)
		{
			c = (c & 15) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F);
			s += 2;
		}
		else if (c >= 0xC0) c = (c & 31) << 6 | (*s++ & 0x3F);
		if (c > 0xFFFF)
		{
			c -= 0x10000;
			*p++ = 0xD800 | c >> 10;
			c = 0xDC00 | (c & 0x3FF);
		}
		*p++ = c;
	}
	*p = 0;
	return r;
}

/* the messages newest first, from startIndex, at most maxmessages */
int readMessages(int folder, SMSMessage ***messages, int startIndex, int maxmessages, int *countmessages, int *totalRows)
{
	FILE *f = fopen(folder == 1 ? "inbox.txt" : "sentitems.txt", "r");
	char **lines = NULL, *line = NULL;
	size_t n = 0;
	int total = 0, count = 0;
	while (f && getline(&line, &n, f) > 0)
	{
		lines = realloc(lines, (total + 1) * sizeof(char *));
		lines[total++] = line;
		line = NULL;
	}
	if (f) fclose(f);
	free(line);
	*messages = malloc(maxmessages * sizeof(SMSMessage *));
	for (int i = total - 1 - startIndex; i >= 0 && count < maxmessages; i--)
	{
		SMSMessage *m = calloc(1, sizeof(SMSMessage));
		char *p = lines[i];
		m->sender = toUni(field(&p, "\t"));
		m->senderName = toUni(field(&p, "\t"));
		sscanf(field(&p, "\t"), "%hd-%hd-%hd %hd:%hd:%hd", &m->wYear, &m->wMonth, &m->wDay, &m->wHour, &m->wMinute, &m->wSecond);
		m->read = atoi(field(&p, "\t"));
		m->subject = toUni(field(&p, "\r\n"));
		(*messages)[count++] = m;
	}
	for (int i = 0; i < total; i++) free(lines[i]);
	free(lines);
	*countmessages = count;
	*totalRows = total;
	return 1;
}

int freeSMSMessageTab(SMSMessage ***messages, int nbMessages)
{
	for (int i = 0; i < nbMessages; i++)
	{
		free((*messages)[i]->sender);
		free((*messages)[i]->senderName);
		free((*messages)[i]->subject);
		free((*messages)[i]);
	}
	free(*messages);
	*messages = NULL;
	return 1;
}

/* appends a sent message to sentitems.txt, read, with the current UTC time */
int saveSentSMS(const char *messageBody, const char *dest, const char *destName)
{
	FILE *f = fopen("sentitems.txt", "a");
	char date[20];
	time_t t = time(NULL);
	if (!f) return 0;
	strftime(date, sizeof date, "%Y-%m-%d %H:%M:%S", gmtime(&t));
	fprintf(f, "%s\t%s\t%s\t1\t", dest, destName, date);
	for (; *messageBody; messageBody++)
	{
		if (*messageBody == '\n') fputs("\\n", f);
		else if (*messageBody != '\r') fputc(*messageBody, f);
	}
	fputc('\n', f);
	fclose(f);
	return 1;
}

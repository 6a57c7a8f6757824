/*
 * Stand-in for the Windows API: the two profile (INI file) functions of kernel32 that
 * Module1 declares, for systems that lack them. The build makes it libkernel32.so beside the
 * assemblies, where Mono finds it. Sections and keys match without regard to case, a missing
 * file, section or key gives the default, and backslashes in the file name are separators.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Reads the file into a new NUL-terminated buffer (empty when it is missing); path gets the
   name with backslashes turned into slashes. */
static char *load(const char *name, char *path)
{
	FILE *file;
	char *text;
	long size = 0;
	size_t i;

	for (i = 0; name[i] && i < 4095; ++i)
	{
		path[i] = name[i] == '\\' ? '/' : name[i];
	}
	path[i] = 0;
	file = fopen(path, "rb");
	if (file && fseek(file, 0, SEEK_END) == 0)
	{
		size = ftell(file);
		rewind(file);
	}
	text = calloc(size + 1, 1);
	if (file)
	{
		size = fread(text, 1, size, file);
		text[size] = 0;
		fclose(file);
	}
	return text;
}

/* Whether s, after blanks, starts with name (any case) followed by blanks and stop. */
static int match(const char *s, const char *name, char stop)
{
	size_t n = strlen(name);

	s += strspn(s, " \t");
	if (strncasecmp(s, name, n) != 0)
	{
		return 0;
	}
	s += n;
	s += strspn(s, " \t");
	return *s == stop;
}

/* Finds the key's line in the section: returns 1 with line and next (the line after it) set,
   or 0 with tail at the end of the section, or NULL when the section is missing. */
static int find(char *text, const char *section, const char *key, char **line, char **next, char **tail)
{
	char *p = text;
	char *e;
	int in = 0;

	*tail = NULL;
	while (*p)
	{
		e = p + strcspn(p, "\n");
		e += *e == '\n';
		if (p[strspn(p, " \t")] == '[')
		{
			if (in)
			{
				break;
			}
			in = match(p + strspn(p, " \t") + 1, section, ']');
		}
		else if (in && match(p, key, '='))
		{
			*line = p;
			*next = e;
			return 1;
		}
		if (in)
		{
			*tail = e;
		}
		p = e;
	}
	return 0;
}

unsigned int GetPrivateProfileString(const char *app, const char *key, const char *def, char *ret, unsigned int size, const char *name)
{
	char path[4096];
	char *text = load(name, path);
	char *line;
	char *next;
	char *tail;
	const char *value = def ? def : "";
	size_t n = strlen(value);

	if (find(text, app, key, &line, &next, &tail))
	{
		value = strchr(line, '=') + 1;
		value += strspn(value, " \t");
		n = strcspn(value, "\r\n");
		while (n > 0 && (value[n - 1] == ' ' || value[n - 1] == '\t'))
		{
			--n;
		}
	}
	if (size == 0)
	{
		n = 0;
	}
	else
	{
		n = n < size - 1 ? n : size - 1;
		memcpy(ret, value, n);
		ret[n] = 0;
	}
	free(text);
	return n;
}

int WritePrivateProfileString(const char *app, const char *key, const char *value, const char *name)
{
	char path[4096];
	char *text = load(name, path);
	char *line;
	char *next;
	char *tail;
	char *rest;
	FILE *file = fopen(path, "wb");

	if (!file)
	{
		free(text);
		return 0;
	}
	if (find(text, app, key, &line, &next, &tail))
	{
		rest = next;
	}
	else
	{
		line = rest = tail ? tail : text + strlen(text);
	}
	fwrite(text, 1, line - text, file);
	if (line > text && line[-1] != '\n')
	{
		fputs("\n", file);
	}
	if (!tail && line == rest)
	{
		fprintf(file, "[%s]\n", app);
	}
	fprintf(file, "%s=%s\n", key, value ? value : "");
	fputs(rest, file);
	fclose(file);
	free(text);
	return 1;
}

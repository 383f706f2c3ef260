# Writes the test HDF5 files of this folder with rhdf5 (Debian: r-bioc-rhdf5): Rscript make_h5.R
# rhdf5 stores doubles as 64-bit floats, integers as 32-bit, strings fixed-length (null-terminated),
# and an R matrix with its dimensions reversed (so t(m) gives HDF5 rows = rows of m).
suppressMessages(library(rhdf5))
new_file <- function(f, groups) { unlink(f); h5createFile(f); for (g in groups) h5createGroup(f, g) }
w <- function(f, name, x, ...) h5write(x, f, name, ...)

# generic.h5: the tree and the dataset types of GenericH5Reader / FloatDataSetRowReader
f <- "generic.h5"
new_file(f, c("general", "sample", "sample/nested"))
w(f, "general/gene_names", c("TC1", "TC22", "TC333"))
w(f, "general/ftest_pval", c(0.5, -1.25, 3))
w(f, "general/counts", c(7L, -8L, 100000L))
w(f, "general/utf8", c("h\u00e9llo", "\u00f1u"), encoding = "UTF-8")
w(f, "general/varstr", c("one", "three"), variableLengthString = TRUE)
w(f, "sample/matrix", t(matrix(c(0:11) + 0.5, nrow = 4, byrow = TRUE)))
w(f, "sample/int_matrix", t(matrix(0:5, nrow = 2, byrow = TRUE)))
w(f, "sample/nested/x", 1L)
w(f, "root_floats", c(1, 2))

# Limma results: the layout LimmaResultReader reads. gene values: 10 * i + row for dataset i.
dataset_values <- local({ i <- 0; function(n) { i <<- i + 1; 10 * i + seq_len(n) / 100 } })
groups <- function(f, g, suffixes, n, norm) {
  for (s in suffixes) {
    w(f, paste0(g, "/group_ave_", s), dataset_values(n))
    w(f, paste0(g, "/group_sdev_", s), dataset_values(n))
    if (norm) w(f, paste0(g, "/group_ave_norm_", s), dataset_values(n))
  }
}
contrast <- function(f, g, fc, p) {
  h5createGroup(f, g)
  w(f, paste0(g, "/fold_change"), fc)
  w(f, paste0(g, "/contrast_pval"), p)
  w(f, paste0(g, "/contrast_pval_adj"), pmin(1, 3 * p))
}

# limma_gene.h5 (GeneExp): Treatment A/B/C (attribute 0, 2 samples each) and a batch column (attribute 1);
# contrasts 0-2: A vs B, A vs C, B vs C; contrast 3 is the factor (AllFactors) contrast added after R.
f <- "limma_gene.h5"
new_file(f, c("general", "sample"))
w(f, "general/gene_names", c("TC1", "TC2", "TC3"))
w(f, "general/ftest_pval", c(0.01, 0.2, 0.03))
w(f, "general/ftest_pval_adj", c(0.03, 0.2, 0.045))
w(f, "general/factor_ftest_pval_Attribute_0", c(0.02, 0.3, 0.04))
w(f, "general/factor_ftest_pval_adj_Attribute_0", c(0.06, 0.3, 0.06))
groups(f, "sample", c("100", "010", "001"), 3, FALSE)
w(f, "sample/group_expressed_100", c(1L, 0L, 1L))
w(f, "sample/group_expressed_010", c(1L, 1L, 0L))
w(f, "sample/group_expressed_001", c(0L, 1L, 1L))
w(f, "sample/percent_var_explained", c(60, 10))
w(f, "sample/percent_var_explained_raw", c(50, 20, 30)) # 3 values for 2 attribute columns: not read
for (i in 0:2) contrast(f, paste0("Contrast_", i), c(-2, 1.5, 3) * (i + 1), c(0.01, 0.5, 0.04) / (i + 1))

# limma_exon.h5 (GeneExonExp): Treatment A/B x Time E/L, one sample each (combinations AE, AL, BE, BL);
# contrasts 0 = A: E vs L, 1 = B: E vs L, 2 = their interaction. 2 genes, 5 probesets.
f <- "limma_exon.h5"
new_file(f, c("gene_general", "gene_sample", "probeset_general", "probeset_sample", "event_general"))
s4 <- c("1000", "0100", "0010", "0001")
w(f, "gene_general/gene_names", c("TC1", "TC2"))
w(f, "gene_general/ftest_pval", c(0.01, 0.2))
w(f, "gene_general/ftest_pval_adj", c(0.02, 0.2))
groups(f, "gene_sample", s4, 2, FALSE)
for (k in 1:4) w(f, paste0("gene_sample/group_expressed_", s4[k]), c(1L, as.integer(k != 3)))
w(f, "gene_sample/percent_var_explained", c(70, 20))
w(f, "gene_sample/percent_var_explained_raw", c(40, 50))
contrast(f, "gene_Contrast_0", c(4, -4), c(0.01, 0.02))
contrast(f, "gene_Contrast_1", c(-2, 2), c(0.03, 0.04))
h5createGroup(f, "gene_Contrast_2")
w(f, "gene_Contrast_2/contrast_pval", c(0.001, 0.5))
w(f, "gene_Contrast_2/contrast_pval_adj", c(0.002, 0.5))

w(f, "probeset_general/probeset_ids", c("PSR1", "PSR2", "PSR3", "PSR4", "JUC5"))
w(f, "probeset_general/probeset_index", c(0L, 0L, 0L, 1L, -1L)) # 0-based row of the gene, -1: none
w(f, "probeset_general/ftest_pval", c(0.1, 0.2, 0.3, 0.4, 0.5))
w(f, "probeset_general/ftest_pval_adj", c(0.5, 0.5, 0.5, 0.5, 0.5))
groups(f, "probeset_sample", s4, 5, TRUE)
for (k in 1:4) w(f, paste0("probeset_sample/group_expressed_", s4[k]), c(1L, as.integer(k == 2), 0L, 1L, 1L))
w(f, "event_general/event_type_names", c("none", "Alternative 3' Splice Site", "Retained Intron", "Cassette Exon"))
for (i in 0:1) {
  g <- paste0("probeset_Contrast_", i)
  contrast(f, g, c(4, -4, 1.5, 2, 0.5) * (1 - 3 * i), c(0.01, 0.04, 0.2, 0.3, 0.9))
  w(f, paste0(g, "/splice_index"), c(2, -3, 0.5, 1.25, 8) * (i + 1))
  w(f, paste0(g, "/event_type"), c(1L, 0L, 2L, 3L, 0L)) # index into event_type_names, 0: no event
  w(f, paste0(g, "/event_pval"), c(0.05, NaN, 0.2, 0.01, NaN))
  w(f, paste0(g, "/event_id"), c(0L, 0L, 4L, 1L, 0L)) # stored 0-based, shown + 1
}
h5createGroup(f, "probeset_Contrast_2")
w(f, "probeset_Contrast_2/contrast_pval", c(0.01, 0.04, 0.05, 0.001, 0.002))
h5closeAll()

# Rewrite the files small (h5repack, hdf5-tools): newest format, compact layout, no filter; two datasets of
# generic.h5 stay chunked and gzip-compressed, as rhdf5 writes every dataset by default.
repack <- function(f, options) {
  stopifnot(system2("h5repack", c("-L", options, f, "repacked.h5")) == 0)
  invisible(file.rename("repacked.h5", f))
}
for (f in c("generic.h5", "limma_gene.h5", "limma_exon.h5")) repack(f, c("-l", "COMPA", "-f", "NONE"))
repack("generic.h5", c("-l", "general/ftest_pval:CHUNK=2", "-l", "sample/matrix:CHUNK=3x2",
  "-f", "general/ftest_pval,sample/matrix:GZIP=6"))
